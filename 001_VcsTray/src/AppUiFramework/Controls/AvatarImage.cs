// CollaboratorsPanel shows each collaborator with an AvatarImage. It draws a disc in a colour
// picked from the user name, with the name's initials on it (no picture is fetched from anywhere).
using System;
using System.Globalization;
using System.Linq;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;

namespace AppUiFramework.Controls
{
    public class AvatarImage : Control
    {
        public static readonly StyledProperty<string> UserNameProperty =
            AvaloniaProperty.Register<AvatarImage, string>(nameof(UserName));

        static AvatarImage()
        {
            AffectsRender<AvatarImage>(UserNameProperty);
        }

        public string UserName
        {
            get { return GetValue(UserNameProperty); }
            set { SetValue(UserNameProperty, value); }
        }

        public override void Render(DrawingContext context)
        {
            double size = Math.Min(Bounds.Width, Bounds.Height);
            if (size <= 0)
                return;

            Point center = new Point(Bounds.Width / 2, Bounds.Height / 2);
            context.DrawEllipse(
                new SolidColorBrush(GetColor(UserName)), null, center, size / 2, size / 2);

            string initials = GetInitials(UserName);
            if (initials.Length == 0)
                return;

            FormattedText text = new FormattedText(
                initials,
                CultureInfo.CurrentUICulture,
                FlowDirection.LeftToRight,
                new Typeface(FontFamily.Default, FontStyle.Normal, FontWeight.SemiBold),
                size * 0.42,
                Brushes.White);

            context.DrawText(
                text,
                new Point(center.X - text.Width / 2, center.Y - text.Height / 2));
        }

        /// <summary>
        /// Up to two letters: the first letters of the first two words of the name (an e-mail
        /// address counts up to its '@'), upper case.
        /// </summary>
        internal static string GetInitials(string userName)
        {
            if (string.IsNullOrWhiteSpace(userName))
                return string.Empty;

            string name = userName;
            int at = name.IndexOf('@');
            if (at > 0)
                name = name.Substring(0, at);

            string[] words = name.Split(
                new[] { ' ', '.', '_', '-' }, StringSplitOptions.RemoveEmptyEntries);

            string initials = new string(words.Take(2).Select(word => word[0]).ToArray());
            return initials.ToUpperInvariant();
        }

        static Color GetColor(string userName)
        {
            // A stable hash (string.GetHashCode changes between runs), so a user keeps a colour.
            int hash = 17;
            foreach (char c in userName ?? string.Empty)
                hash = unchecked(hash * 31 + char.ToLowerInvariant(c));

            return mPalette[(hash & int.MaxValue) % mPalette.Length];
        }

        static readonly Color[] mPalette = new[]
        {
            Color.FromRgb(0x3B, 0x7D, 0xD8),
            Color.FromRgb(0x2E, 0x9E, 0x6A),
            Color.FromRgb(0xC2, 0x5B, 0x2E),
            Color.FromRgb(0x8E, 0x4F, 0xC4),
            Color.FromRgb(0xC0, 0x3A, 0x5C),
            Color.FromRgb(0x1F, 0x8F, 0x9E),
            Color.FromRgb(0x7A, 0x7A, 0x2E),
        };
    }
}
