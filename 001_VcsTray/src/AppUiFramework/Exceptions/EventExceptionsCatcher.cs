/*
 * Every Set method builds a wrapper delegate with Wrap, records it in mWrappers under the pair of
 * target and original handler, and subscribes the wrapper; the matching Unset method finds that
 * pair with Unwrap, removes it and unsubscribes the same wrapper. Text changes go another way:
 * SetObservableTextProperty subscribes to the property's observable and keeps the IDisposable in
 * mSubscriptions under the text box and handler. Both paths call handlers through Run, which
 * catches what they throw. Unset must be given the same target and a handler equal to the one
 * given to Set, or nothing is removed.
 */
using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Selection;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;

using Codice.Client.Common.Threading;

namespace AppUiFramework.Exceptions
{
    /// <summary>
    /// Subscribes event handlers through a wrapper that hands any exception they throw to
    /// ExceptionsHandler, so a failing handler never tears down the UI loop. Each Unset call takes
    /// the same control and handler as its Set call and removes the wrapper that Set added.
    /// </summary>
    public class EventExceptionsCatcher
    {
        public void SetClickEvent(Button button, EventHandler<RoutedEventArgs> handler)
        {
            // The event holds the wrapper, not handler itself, so only the instance returned here
            // can be removed later.
            button.Click += Wrap(button, handler);
        }

        public void UnsetClickEvent(Button button, EventHandler<RoutedEventArgs> handler)
        {
            // When no wrapper is recorded for this pair, Unwrap returns null, and removing null
            // from an event changes nothing.
            button.Click -= Unwrap(button, handler);
        }

        public void SetClickEvent(MenuItem menuItem, EventHandler<RoutedEventArgs> handler)
        {
            menuItem.Click += Wrap(menuItem, handler);
        }

        public void UnsetClickEvent(MenuItem menuItem, EventHandler<RoutedEventArgs> handler)
        {
            menuItem.Click -= Unwrap(menuItem, handler);
        }

        public void SetClickEvent(NativeMenuItem menuItem, EventHandler handler)
        {
            menuItem.Click += Wrap(menuItem, handler);
        }

        public void UnsetClickEvent(NativeMenuItem menuItem, EventHandler handler)
        {
            // Menu items that were never built (platform or setup dependent) are null.
            if (menuItem == null)
                return;

            menuItem.Click -= Unwrap(menuItem, handler);
        }

        public void SetClickEvent(TrayIcon trayIcon, EventHandler handler)
        {
            trayIcon.Clicked += Wrap(trayIcon, handler);
        }

        public void UnsetClickEvent(TrayIcon trayIcon, EventHandler handler)
        {
            trayIcon.Clicked -= Unwrap(trayIcon, handler);
        }

        public void SetClosedEvent(Window window, EventHandler handler)
        {
            window.Closed += Wrap(window, handler);
        }

        public void UnsetClosedEvent(Window window, EventHandler handler)
        {
            window.Closed -= Unwrap(window, handler);
        }

        public void SetClosingEvent(Window window, EventHandler<WindowClosingEventArgs> handler)
        {
            window.Closing += Wrap(window, handler);
        }

        public void UnsetClosingEvent(Window window, EventHandler<WindowClosingEventArgs> handler)
        {
            window.Closing -= Unwrap(window, handler);
        }

        public void SetDoubleTappedEvent(InputElement element, EventHandler<TappedEventArgs> handler)
        {
            element.DoubleTapped += Wrap(element, handler);
        }

        public void UnsetDoubleTappedEvent(InputElement element, EventHandler<TappedEventArgs> handler)
        {
            element.DoubleTapped -= Unwrap(element, handler);
        }

        public void SetKeyDownEvent(InputElement element, EventHandler<KeyEventArgs> handler)
        {
            element.KeyDown += Wrap(element, handler);
        }

        public void UnsetKeyDownEvent(InputElement element, EventHandler<KeyEventArgs> handler)
        {
            element.KeyDown -= Unwrap(element, handler);
        }

        public void SetSelectionChangedEvent(
            SelectingItemsControl control, EventHandler<SelectionChangedEventArgs> handler)
        {
            control.SelectionChanged += Wrap(control, handler);
        }

        public void UnsetSelectionChangedEvent(
            SelectingItemsControl control, EventHandler<SelectionChangedEventArgs> handler)
        {
            control.SelectionChanged -= Unwrap(control, handler);
        }

        public void SetSelectionChangedEvent(
            ITreeSelectionModel selection,
            EventHandler<TreeSelectionModelSelectionChangedEventArgs> handler)
        {
            selection.SelectionChanged += Wrap(selection, handler);
        }

        public void UnsetSelectionChangedEvent(
            ITreeSelectionModel selection,
            EventHandler<TreeSelectionModelSelectionChangedEventArgs> handler)
        {
            selection.SelectionChanged -= Unwrap(selection, handler);
        }

        public void SetTemplateAppliedEvent(
            TemplatedControl control, EventHandler<TemplateAppliedEventArgs> handler)
        {
            control.TemplateApplied += Wrap(control, handler);
        }

        public void UnsetTemplateAppliedEvent(
            TemplatedControl control, EventHandler<TemplateAppliedEventArgs> handler)
        {
            control.TemplateApplied -= Unwrap(control, handler);
        }

        public void SetTickEvent(DispatcherTimer timer, EventHandler handler)
        {
            timer.Tick += Wrap(timer, handler);
        }

        public void UnsetTickEvent(DispatcherTimer timer, EventHandler handler)
        {
            timer.Tick -= Unwrap(timer, handler);
        }

        /// <summary>
        /// The handler gets the new text each time the Text property changes.
        /// </summary>
        public void SetObservableTextProperty(TextBox textBox, Action<string> handler)
        {
            // Avalonia's property observable also reports the current value on subscription, so
            // the handler runs at once with the text the box already holds, then again on each
            // change.
            IDisposable subscription = textBox.GetObservable(TextBox.TextProperty).Subscribe(
                new TextObserver(text => Run(() => handler(text))));

            mSubscriptions[(textBox, handler)] = subscription;
        }

        public void UnsetObservableTextProperty(TextBox textBox, Action<string> handler)
        {
            IDisposable subscription;
            // Remove both finds and drops the entry; an unknown pair, such as a second Unset,
            // returns without disposing anything.
            if (!mSubscriptions.Remove((textBox, handler), out subscription))
                return;

            // Disposing ends the subscription, so no further text reaches the handler.
            subscription.Dispose();
        }

        EventHandler Wrap(object target, EventHandler handler)
        {
            // The lambda captures handler and passes sender and args through unchanged, so the
            // handler sees the real event source.
            EventHandler result = (sender, args) => Run(() => handler(sender, args));
            // The key holds the target as well as the handler, so one handler set on two controls
            // gets two wrappers that can be removed one at a time; delegate equality compares
            // method and target, so a new delegate for the same method on the same object finds
            // this entry.
            mWrappers[(target, handler)] = result;
            return result;
        }

        EventHandler<T> Wrap<T>(object target, EventHandler<T> handler)
        {
            // Generic twin of the Wrap above, for events whose handlers take a typed args object.
            EventHandler<T> result = (sender, args) => Run(() => handler(sender, args));
            mWrappers[(target, handler)] = result;
            return result;
        }

        T Unwrap<T>(object target, T handler) where T : Delegate
        {
            Delegate result;
            // Until this removal, the dictionary holds strong references to the target and
            // handler, so each Set needs its Unset before this class lets go of them.
            if (!mWrappers.Remove((target, handler), out result))
                return null;

            // The stored wrapper was created with the same delegate type as handler, so the cast
            // matches when Unset passes the type that Set used.
            return (T)result;
        }

        static void Run(Action action)
        {
            try
            {
                // Catching here stops an exception at this handler: the event source's own call
                // carries on, and the exception goes to ExceptionsHandler instead of up through
                // the UI loop.
                action();
            }
            catch (Exception ex)
            {
                ExceptionsHandler.HandleException(ex);
            }
        }

        /// <summary>
        /// Adapts a string callback to IObserver&lt;string&gt; for the Subscribe call; only OnNext
        /// forwards anything, so errors and completion from the observable are dropped.
        /// </summary>
        class TextObserver : IObserver<string>
        {
            internal TextObserver(Action<string> onNext)
            {
                mOnNext = onNext;
            }

            void IObserver<string>.OnNext(string value)
            {
                mOnNext(value);
            }

            void IObserver<string>.OnError(Exception error)
            {
            }

            void IObserver<string>.OnCompleted()
            {
            }

            readonly Action<string> mOnNext;
        }

        /// <summary>
        /// Maps each (target, original handler) pair to the wrapper subscribed for it, holding both
        /// EventHandler and EventHandler&lt;T&gt; wrappers as Delegate.
        /// </summary>
        readonly Dictionary<(object, Delegate), Delegate> mWrappers =
            new Dictionary<(object, Delegate), Delegate>();
        /// <summary>
        /// Maps each (text box, handler) pair to the subscription that SetObservableTextProperty
        /// opened for it.
        /// </summary>
        readonly Dictionary<(TextBox, Action<string>), IDisposable> mSubscriptions =
            new Dictionary<(TextBox, Action<string>), IDisposable>();
    }
}
