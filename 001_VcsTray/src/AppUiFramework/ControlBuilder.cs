/*
 * Creates Avalonia controls already set up with the sizes, alignments and theme brushes the GUI
 * shares. The code is grouped into nested static classes, one for each kind of control. Each
 * factory returns a new control, and several build on one another. Labels, titles, bold text,
 * wrapping text and empty-state messages all start from CreateTextBlock, so they are all centred
 * vertically. Image buttons and flat buttons get their 16 by 16 picture from
 * CreateSmallButtonImage, which calls Images.CreateImage. The only shared state is the constants.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

using AppUiFramework.Theme;

namespace AppUiFramework
{
    /// <summary>
    /// Builds the controls of the GUI with the look they share: text, buttons, images, inputs,
    /// progress bars, separators and the default margins.
    /// </summary>
    public static class ControlBuilder
    {
        /// <summary>
        /// Each thickness puts the DEFAULT gap of 10 on one side only; for example, DefaultTop is
        /// (0, 10, 0, 0).
        /// </summary>
        public static class Margin
        {
            public static readonly Thickness DefaultTop = new Thickness(0, DEFAULT, 0, 0);
            public static readonly Thickness DefaultBottom = new Thickness(0, 0, 0, DEFAULT);
            public static readonly Thickness DefaultLeft = new Thickness(DEFAULT, 0, 0, 0);

            /// <summary>
            /// This is declared after the fields that use it, but as a const its value is fixed at
            /// compile time, so the order of declaration does not matter.
            /// </summary>
            const double DEFAULT = 10;
        }

        public static class TextBlocks
        {
            /// <summary>
            /// Use this for a text block whose text is set later. It passes an empty string, so
            /// Text is never null.
            /// </summary>
            public static TextBlock CreateTextBlock()
            {
                return CreateTextBlock(string.Empty);
            }

            public static TextBlock CreateTextBlock(string text)
            {
                TextBlock result = new TextBlock();
                result.Text = text;
                // Every text block made in this class inherits this vertical centring.
                result.VerticalAlignment = VerticalAlignment.Center;
                return result;
            }

            public static TextBlock CreateLabelTextBlock(string text)
            {
                TextBlock result = CreateTextBlock(text);
                // Overflowing text ends in an ellipsis instead of wrapping, so a label stays on
                // one line.
                result.TextTrimming = TextTrimming.CharacterEllipsis;
                return result;
            }

            public static TextBlock CreateMultilineTextBlock(string text)
            {
                TextBlock result = CreateTextBlock(text);
                result.TextWrapping = TextWrapping.Wrap;
                return result;
            }

            public static TextBlock CreateTitle(string text)
            {
                TextBlock result = CreateTextBlock(text);
                result.FontSize = TITLE_FONT_SIZE;
                result.FontWeight = FontWeight.SemiBold;
                return result;
            }

            public static TextBlock CreateEmptyStateMessage(string text)
            {
                // It starts from the wrapping block so a long message breaks over several lines.
                // It is centred both within its lines and within its slot, and takes its colour
                // from the theme.
                TextBlock result = CreateMultilineTextBlock(text);
                result.FontSize = EMPTY_STATE_FONT_SIZE;
                result.TextAlignment = TextAlignment.Center;
                result.HorizontalAlignment = HorizontalAlignment.Center;
                result.Foreground = ThemeBrushes.GetBrush(ThemeBrushes.Name.EmptyStateMessage);
                return result;
            }

            public static TextBlock CreateBoldTextBlock(string text)
            {
                TextBlock result = CreateTextBlock(text);
                result.FontWeight = FontWeight.Bold;
                return result;
            }

            /// <summary>
            /// This adds the "h4" class and also sets the size locally. A local value outranks any
            /// FontSize that a style matching the class would set, so the result is 16.
            /// </summary>
            public static void AddH4Class(TextBlock textBlock)
            {
                textBlock.Classes.Add("h4");
                textBlock.FontSize = H4_FONT_SIZE;
            }

            const double TITLE_FONT_SIZE = 18;
            const double H4_FONT_SIZE = 16;
            const double EMPTY_STATE_FONT_SIZE = 16;
        }

        public static class Buttons
        {
            public static Button CreateButton(string text)
            {
                Button result = new Button();
                result.Content = text;
                // Buttons with short captions still get at least 80 units of width, and the
                // caption is centred in whatever width results.
                result.MinWidth = BUTTON_MIN_WIDTH;
                result.HorizontalContentAlignment = HorizontalAlignment.Center;
                return result;
            }

            /// <summary>
            /// A button that shows only the image, with the text as its tooltip.
            /// </summary>
            public static Button CreateButton(IImage image, string tooltip, int width)
            {
                Button result = new Button();
                result.Content = CreateSmallButtonImage(image);
                result.Width = width;
                // With no padding and a width chosen by the caller, the 16 by 16 image keeps the
                // button small. The text appears only as the tooltip.
                result.Padding = new Thickness(0);
                ToolTip.SetTip(result, tooltip);
                return result;
            }

            public static Button CreatePrimaryButton(string text)
            {
                Button result = CreateButton(text);
                // This adds the "accent" style class; how the button looks depends on the styles
                // the application loads.
                result.Classes.Add("accent");
                return result;
            }

            public static Control CreateSmallButtonImage(IImage image)
            {
                // The result is a square 16 by 16 image, used both by the image buttons here and
                // by table cells.
                return Images.CreateImage(image, SMALL_IMAGE_SIZE, SMALL_IMAGE_SIZE);
            }

            public static Button CreateSmallFlatButton(IImage image, string text)
            {
                StackPanel content = new StackPanel();
                content.Orientation = Orientation.Horizontal;
                // The image comes first and the text after it, with 4 units between them.
                content.Spacing = 4;
                content.Children.Add(CreateSmallButtonImage(image));
                content.Children.Add(TextBlocks.CreateTextBlock(text));

                return CreateFlatButton(content);
            }

            public static Button CreateSmallLinkButton(IImage image)
            {
                Button result = CreateFlatButton(CreateSmallButtonImage(image));
                // The hand cursor marks the image as something to click, like a link.
                result.Cursor = new Avalonia.Input.Cursor(Avalonia.Input.StandardCursorType.Hand);
                return result;
            }

            /// <summary>
            /// A flat button that opens its menu when clicked.
            /// </summary>
            public static Button CreateSmallFlatDropDownButton(IImage image, ContextMenu menu)
            {
                Button result = CreateFlatButton(CreateSmallButtonImage(image));
                // Setting the menu as the context menu means a right click opens it too. The Click
                // handler opens the same menu, anchored to the button, on a left click.
                result.ContextMenu = menu;
                result.Click += (sender, args) => menu.Open(result);
                return result;
            }

            static Button CreateFlatButton(object content)
            {
                Button result = new Button();
                result.Content = content;
                // The background is transparent and the border is zero, so only the content is
                // drawn.
                result.Background = Brushes.Transparent;
                result.BorderThickness = new Thickness(0);
                return result;
            }

            const double BUTTON_MIN_WIDTH = 80;
            const double SMALL_IMAGE_SIZE = 16;
        }

        public static class Images
        {
            public static Image CreateImage()
            {
                return new Image();
            }

            public static Image CreateImage(IImage image, double width, double height)
            {
                Image result = new Image();
                result.Source = image;
                result.Width = width;
                result.Height = height;
                return result;
            }
        }

        public static class TextBoxes
        {
            public static TextBox CreateTextBox()
            {
                TextBox result = new TextBox();
                result.VerticalContentAlignment = VerticalAlignment.Center;
                return result;
            }

            /// <summary>
            /// Text the user can select and copy but not change, shown without a box.
            /// </summary>
            public static TextBox CreateSelectableMultilineLabel()
            {
                TextBox result = new TextBox();
                result.IsReadOnly = true;
                result.TextWrapping = TextWrapping.Wrap;
                result.AcceptsReturn = true;
                result.Background = Brushes.Transparent;
                result.BorderThickness = new Thickness(0);
                return result;
            }

            public static Controls.DropDownTextBox CreateDropDownTextBox(
                string text, ContextMenu dropDown)
            {
                // The constructor stores the menu and also sets it as the box's context menu.
                Controls.DropDownTextBox result = new Controls.DropDownTextBox(text, dropDown);
                result.VerticalContentAlignment = VerticalAlignment.Center;
                return result;
            }
        }

        public static class ComboBoxes
        {
            public static ComboBox CreateComboBox(bool isEditable)
            {
                ComboBox result = new ComboBox();
                result.HorizontalAlignment = HorizontalAlignment.Stretch;
                // The flag switches on text search, so typed keys select the matching item.
                result.IsTextSearchEnabled = isEditable;
                return result;
            }
        }

        public static class ProgressBars
        {
            public static ProgressBar CreateProgressBar()
            {
                ProgressBar result = new ProgressBar();
                result.Minimum = 0;
                // The range is 0 to 100, so callers set Value as a percentage.
                result.Maximum = 100;
                result.MinWidth = 100;
                return result;
            }
        }

        public static class Separators
        {
            public static Panel CreateHorizontalSeparator()
            {
                Panel result = new Panel();
                result.Height = 1;
                // The result is a 1-unit line, coloured GrayLight, with 5 units of space above and
                // below.
                result.Margin = new Thickness(0, 5);
                result.Background = ThemeBrushes.GetBrush(ThemeBrushes.Name.GrayLight);
                return result;
            }
        }

        public static class Panels
        {
            public static Panel CreateCenteredContentPanel(Control content)
            {
                // This changes the alignment of the control passed in. It is then wrapped in a
                // single-cell Grid, which takes the available space and so keeps the content in
                // the middle.
                content.HorizontalAlignment = HorizontalAlignment.Center;
                content.VerticalAlignment = VerticalAlignment.Center;

                Grid result = new Grid();
                result.Children.Add(content);
                return result;
            }
        }
    }
}
