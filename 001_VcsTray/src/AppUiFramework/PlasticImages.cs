/*
 * Every image is a filled disc drawn pixel by pixel into a WriteableBitmap by Draw. GetImage and
 * the directory, file and window-icon getters go through GetDisc, which caches bitmaps in mImages
 * by a string key under a lock, so each key is drawn only on its first request. The tray icon
 * skips the cache and is drawn anew on each call, since it may carry a badge disc. Colours come
 * from GetColor for each Name, or from a theme brush when one is given.
 */
using System;
using System.Collections.Generic;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

using AppUiFramework.Theme;

namespace AppUiFramework
{
    /// <summary>
    /// The images of the GUI. They are drawn here, as plain discs in the colour of what they
    /// stand for (errors red, warnings amber, information blue, success green, the rest grey),
    /// since the program carries no image files. Each is drawn once and kept.
    /// </summary>
    public static class PlasticImages
    {
        public enum Name
        {
            DialogStatusInfo,
            EmptyIcon,
            Error,
            IconDelete,
            ImageDownload_128_b,
            ImageSyncIssues_128_b,
            ImageSyncOk_128_b,
            ImageUpload_128_b,
            Information,
            Lock,
            NotificationWarning,
            PlasticLogo,
            PlasticLogoBanner,
            Refresh,
            ServerSmall,
            Settings256,
            StatusCheck32,
            StatusInfo,
            StatusServerOffline,
            UnityPlasticLogo16,
            User,
            User_Is_Group,
            User_Is_Owner,
            Warning
        }

        public static IImage GetImage(Name name)
        {
            // The enum name is the cache key, so every Name has one shared bitmap of IMAGE_SIZE
            // pixels.
            return GetDisc(name.ToString(), GetColor(name), IMAGE_SIZE);
        }

        /// <summary>
        /// The image drawn in the colour of the given brush of the current theme.
        /// </summary>
        public static IImage GetImage(Name name, ThemeBrushes.Name brush)
        {
            // Only a solid brush gives a single colour; any other kind of brush falls back to the
            // colour GetColor picks for the name.
            ISolidColorBrush solidBrush = ThemeBrushes.GetBrush(brush) as ISolidColorBrush;
            Color color = solidBrush != null ? solidBrush.Color : GetColor(name);
            // The key joins name, brush and current theme, for example Warning.<brush>.Dark, so
            // after SwitchTheme the same call draws and caches a separate bitmap in the new
            // theme's colour instead of reusing the old one.
            return GetDisc(name + "." + brush + "." + AppTheme.Current, color, IMAGE_SIZE);
        }

        public static IImage GetDirectoryIcon()
        {
            return GetDisc("directory", Color.Parse("#E8B339"), IMAGE_SIZE);
        }

        public static IImage GetFileIcon(string path)
        {
            return GetDisc("file", Color.Parse("#8A8A8A"), IMAGE_SIZE);
        }

        public static WindowIcon GetCloudDriveWindowIcon()
        {
            return new WindowIcon(GetDisc("clouddrive", LOGO_COLOR, ICON_SIZE));
        }

        /// <summary>
        /// The logo colour, a monochrome disc for a template icon (the system tints it); a green
        /// dot when syncing and an amber one when an upgrade is available.
        /// </summary>
        public static WindowIcon GetCloudDriveTrayIcon(
            bool isSyncing, bool isUpgradeAvailable, bool isTemplate)
        {
            Color color = isTemplate ? Colors.Black : LOGO_COLOR;

            Color? badge = null;
            // Upgrade wins over syncing: with both true the badge takes the upgrade colour, and
            // with neither the icon is the bare disc.
            if (isUpgradeAvailable)
                badge = Color.Parse("#F2A93B");
            else if (isSyncing)
                badge = Color.Parse("#3BB273");

            // Not cached, so each call draws a new bitmap.
            return new WindowIcon(Draw(color, badge, ICON_SIZE));
        }

        static Bitmap GetDisc(string key, Color color, int size)
        {
            // The lookup, the drawing and the insert all happen under one lock, so two concurrent
            // first requests for a key cannot both draw and store a bitmap.
            lock (mImages)
            {
                Bitmap result;
                if (mImages.TryGetValue(key, out result))
                    return result;

                result = Draw(color, null, size);
                mImages[key] = result;
                return result;
            }
        }

        static unsafe Bitmap Draw(Color color, Color? badge, int size)
        {
            // 96 DPI and premultiplied BGRA; each pixel is written below as one 32-bit value.
            WriteableBitmap result = new WriteableBitmap(
                new PixelSize(size, size), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Premul);

            using (ILockedFramebuffer buffer = result.Lock())
            {
                // The disc fills the whole square; the badge has half its radius and is centred at
                // (size - size/4, size - size/4), so with ICON_SIZE 64 it is a disc of radius 16
                // centred at (48, 48) in the lower right.
                double radius = size / 2.0;
                double badgeRadius = size / 4.0;

                for (int y = 0; y < size; y++)
                {
                    // RowBytes may be larger than size * 4, so each row's start is found from the
                    // stride and not from x.
                    uint* row = (uint*)(buffer.Address + y * buffer.RowBytes);

                    for (int x = 0; x < size; x++)
                    {
                        Color pixel = Colors.Transparent;

                        if (IsInside(x, y, radius, radius, radius))
                            pixel = color;

                        // Tested after the main disc, so badge pixels overwrite it where they
                        // overlap; they also cover corner pixels outside it, for example (56, 56)
                        // in a 64-pixel icon.
                        if (badge.HasValue &&
                            IsInside(x, y, size - badgeRadius, size - badgeRadius, badgeRadius))
                            pixel = badge.Value;

                        // Packs A, R, G, B from the high byte down; on a little-endian machine
                        // this lays the bytes out as B, G, R, A, matching Bgra8888.
                        row[x] = (uint)(pixel.A << 24 | pixel.R << 16 | pixel.G << 8 | pixel.B);
                    }
                }
            }

            return result;
        }

        static bool IsInside(int x, int y, double centerX, double centerY, double radius)
        {
            // Pixels are tested at their centres (x + 0.5): with size 32 and radius 16, pixel (0,
            // 0) gives dx = dy = -15.5, and 480.5 > 256 leaves the corner transparent, while pixel
            // (15, 15) gives 0.25 + 0.25 and is filled.
            double dx = x + 0.5 - centerX;
            double dy = y + 0.5 - centerY;
            return dx * dx + dy * dy <= radius * radius;
        }

        static Color GetColor(Name name)
        {
            switch (name)
            {
                case Name.Error:
                case Name.IconDelete:
                case Name.StatusServerOffline:
                case Name.ImageSyncIssues_128_b:
                    return Color.Parse("#C42B1C");
                case Name.Warning:
                case Name.NotificationWarning:
                case Name.Lock:
                    return Color.Parse("#F2A93B");
                case Name.Information:
                case Name.StatusInfo:
                case Name.DialogStatusInfo:
                case Name.ImageDownload_128_b:
                case Name.ImageUpload_128_b:
                    return Color.Parse("#0067C0");
                case Name.StatusCheck32:
                case Name.ImageSyncOk_128_b:
                    return Color.Parse("#3BB273");
                case Name.PlasticLogo:
                case Name.PlasticLogoBanner:
                case Name.UnityPlasticLogo16:
                    return LOGO_COLOR;
                case Name.EmptyIcon:
                    // A fully transparent colour, so this name gives an image of the usual size
                    // with no visible pixels.
                    return Colors.Transparent;
                // Names not listed above, such as User, Refresh or Settings256, all share this
                // colour.
                default:
                    return Color.Parse("#8A8A8A");
            }
        }

        /// <summary>
        /// Shared by every caller and never cleared in this class, so each key's bitmap lives as
        /// long as the process.
        /// </summary>
        static readonly Dictionary<string, Bitmap> mImages = new Dictionary<string, Bitmap>();
        static readonly Color LOGO_COLOR = Color.Parse("#3D7BBF");

        /// <summary>
        /// Size in pixels of the images from GetImage and from the file and directory getters;
        /// window and tray icons use ICON_SIZE.
        /// </summary>
        const int IMAGE_SIZE = 32;
        const int ICON_SIZE = 64;
    }
}
