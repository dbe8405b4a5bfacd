/*
 * Rebuilds the framework's native application menu, when the application has one, so that it
 * starts with About and website items followed by the framework's default items. BuildIfNeeded
 * returns null when there is no menu; otherwise the constructor builds the items and wires their
 * clicks through an EventExceptionsCatcher, and Dispose unwires them when the app exits.
 */
using AppUiFramework.Exceptions;

using Avalonia;
using Avalonia.Controls;

using Codice.Client.Common.EventTracking;
using Codice.Utils;

using PlasticGui.EventTracking;
using static PlasticGui.UnityUrl;

using System;
using System.Collections.Generic;

namespace VcsTray
{
    internal class AppMenu
    {
        internal static AppMenu BuildIfNeeded(Application application, IWindowHandler windowHandler)
        {
            NativeMenu appMenu = NativeMenu.GetMenu(application);

            if (appMenu == null)
                return null;

            return new AppMenu(appMenu, windowHandler);
        }

        /// <summary>
        /// Detaches the handlers that BuildComponents attached through the same catcher instance.
        /// </summary>
        internal void Dispose()
        {
            mEventExceptionsCatcher.UnsetClickEvent(mAboutMenuItem, AboutMenuItem_Click);
            mEventExceptionsCatcher.UnsetClickEvent(mWebsiteMenuItem, WebsiteMenuItem_Click);
        }

        void AboutMenuItem_Click(object sender, EventArgs e)
        {
            // Recorded under the default event organization before the About window opens.
            TrackFeatureUseEvent.For(
                GetEventCloudOrganization.Default(),
                "about");

            mWindowHandler.LaunchAboutWindow();
        }

        void WebsiteMenuItem_Click(object sender, EventArgs e)
        {
            OpenBrowser.TryOpen(UnityWebsite.DevOps());
        }

        void BuildComponents(NativeMenu appMenu)
        {
            mAboutMenuItem = new NativeMenuItem("About Unity VCS Tray");
            mEventExceptionsCatcher.SetClickEvent(mAboutMenuItem, AboutMenuItem_Click);

            mWebsiteMenuItem = new NativeMenuItem("Unity VCS Website...");
            mEventExceptionsCatcher.SetClickEvent(mWebsiteMenuItem, WebsiteMenuItem_Click);

            // Defaults are collected before Clear because clearing drops them; the custom items
            // are then added first and the filtered defaults after them, in their original order.
            List<NativeMenuItem> defaultMenuItems = GetDefaultMenuItems(appMenu.Items);

            appMenu.Items.Clear();
            appMenu.Add(mAboutMenuItem);
            appMenu.Add(mWebsiteMenuItem);

            foreach (NativeMenuItem defaultMenuItem in defaultMenuItems)
                appMenu.Add(defaultMenuItem);
        }

        readonly EventExceptionsCatcher mEventExceptionsCatcher = new EventExceptionsCatcher();

        AppMenu(NativeMenu appMenu, IWindowHandler windowHandler)
        {
            mWindowHandler = windowHandler;

            BuildComponents(appMenu);
        }

        /// <summary>
        /// Drops items whose header contains "Avalonia" and renames, in place, any whose header
        /// contains "Quit"; the matching is case-sensitive substring matching. Example: headers
        /// "About Avalonia" and "Quit" leave one item, relabelled as the tray's quit entry.
        /// </summary>
        static List<NativeMenuItem> GetDefaultMenuItems(IList<NativeMenuItemBase> menuItems)
        {
            List<NativeMenuItem> result = new List<NativeMenuItem>(menuItems.Count);

            foreach (NativeMenuItem menuItem in menuItems)
            {
                if (menuItem.Header.Contains("Avalonia"))
                    // Discard since it's too technical for the user
                    continue;

                if (menuItem.Header.Contains("Quit"))
                    menuItem.Header = "Quit Unity VCS Tray";

                result.Add(menuItem);
            }

            return result;
        }

        NativeMenuItem mAboutMenuItem;
        NativeMenuItem mWebsiteMenuItem;

        readonly IWindowHandler mWindowHandler;
    }
}
