/*
 * Holds the shared colors and the factory methods that build the app's Windows Forms controls with
 * fixed bounds, one font family and matching colors. Forms call these instead of styling controls
 * themselves, so a color changed here reaches every window. Res reads an embedded resource stream
 * from this assembly.
 */
using System.Drawing;
using System.IO;
using System.Windows.Forms;

namespace SleepWake
{
    internal static class Theme
    {
        public static readonly Color Bg = Color.FromArgb(245, 247, 251);
        public static readonly Color Card = Color.White;
        public static readonly Color Line = Color.FromArgb(227, 231, 239);
        public static readonly Color Ink = Color.FromArgb(27, 36, 48);
        public static readonly Color Muted = Color.FromArgb(120, 130, 146);
        public static readonly Color Accent = Color.FromArgb(59, 111, 224);
        public static readonly Color AccentHover = Color.FromArgb(47, 94, 196);
        public static readonly Color Good = Color.FromArgb(34, 150, 94);
        public static readonly Color Warn = Color.FromArgb(200, 138, 30);
        public static readonly Color Bad = Color.FromArgb(200, 60, 60);

        /// <summary>
        /// The name must be the full manifest resource name, and GetManifestResourceStream returns
        /// null when no resource has that name.
        /// </summary>
        public static Stream Res(string name)
        {
            return typeof(Theme).Assembly.GetManifestResourceStream(name);
        }

        /// <summary>
        /// A white panel that draws its own one-pixel border in the Line color each time it paints.
        /// </summary>
        public static Panel CardPanel(int x, int y, int w, int h)
        {
            var p = new Panel();
            p.Bounds = new Rectangle(x, y, w, h);
            p.BackColor = Card;
            p.Paint += PaintBorder;
            return p;
        }

        public static void PaintBorder(object sender, PaintEventArgs e)
        {
            // Width minus 1 and Height minus 1 keep the right and bottom edges inside the control,
            // since DrawRectangle draws one pixel past the given size.
            var c = (Control)sender;
            // The pen is disposed after each paint.
            using (var pen = new Pen(Line))
                e.Graphics.DrawRectangle(pen, 0, 0, c.Width - 1, c.Height - 1);
        }

        /// <summary>
        /// AutoSize is off so the label keeps the given bounds, and the transparent background lets
        /// the panel behind show through.
        /// </summary>
        public static Label MakeLabel(string text, int x, int y, int w, int h, float size, FontStyle style, Color color)
        {
            return new Label
            {
                Text = text,
                Bounds = new Rectangle(x, y, w, h),
                Font = new Font("Microsoft YaHei UI", size, style),
                ForeColor = color,
                BackColor = Color.Transparent,
                AutoSize = false
            };
        }

        /// <summary>
        /// Primary buttons are bold on the accent color with no border. The others are white with a
        /// thin grey border. MouseEnter and MouseLeave handlers swap the hover colors.
        /// </summary>
        public static Button MakeButton(string text, int x, int y, int w, int h, bool primary)
        {
            var b = new Button();
            b.Text = text;
            b.Bounds = new Rectangle(x, y, w, h);
            b.FlatStyle = FlatStyle.Flat;
            b.Cursor = Cursors.Hand;
            // Needed so the flat button shows the BackColor set below instead of the visual style
            // color.
            b.UseVisualStyleBackColor = false;
            b.Font = new Font("Microsoft YaHei UI", 9.5f, primary ? FontStyle.Bold : FontStyle.Regular);
            if (primary)
            {
                b.BackColor = Accent;
                b.ForeColor = Color.White;
                b.FlatAppearance.BorderSize = 0;
                b.MouseEnter += (s, e) => b.BackColor = AccentHover;
                b.MouseLeave += (s, e) => b.BackColor = Accent;
            }
            else
            {
                b.BackColor = Color.White;
                b.ForeColor = Ink;
                b.FlatAppearance.BorderSize = 1;
                b.FlatAppearance.BorderColor = Color.FromArgb(203, 211, 224);
                b.MouseEnter += (s, e) => b.BackColor = Color.FromArgb(246, 248, 252);
                b.MouseLeave += (s, e) => b.BackColor = Color.White;
            }
            return b;
        }

        public static RadioButton MakeRadio(string text, int x, int y, int w, int h)
        {
            return new RadioButton
            {
                Text = text,
                Bounds = new Rectangle(x, y, w, h),
                Font = new Font("Microsoft YaHei UI", 9f),
                ForeColor = Ink,
                BackColor = Color.Transparent
            };
        }

        public static CheckBox MakeCheck(string text, int x, int y, int w, int h)
        {
            return new CheckBox
            {
                Text = text,
                Bounds = new Rectangle(x, y, w, h),
                Font = new Font("Microsoft YaHei UI", 9f),
                ForeColor = Ink,
                BackColor = Color.Transparent
            };
        }

        /// <summary>
        /// A date picker with a fixed height of 28 pixels that shows dates as year-month-day.
        /// </summary>
        public static DateTimePicker MakeDate(int x, int y, int w)
        {
            return new DateTimePicker
            {
                Bounds = new Rectangle(x, y, w, 28),
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd",
                Font = new Font("Microsoft YaHei UI", 9f)
            };
        }

        /// <summary>
        /// A time-only picker: ShowUpDown replaces the drop-down calendar with spin buttons, and
        /// the format shows 24-hour hours and minutes.
        /// </summary>
        public static DateTimePicker MakeTime(int x, int y, int w)
        {
            return new DateTimePicker
            {
                Bounds = new Rectangle(x, y, w, 28),
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "HH:mm",
                ShowUpDown = true,
                Font = new Font("Microsoft YaHei UI", 9f)
            };
        }

        /// <summary>
        /// A read-only output box with no border and a vertical scroll bar. DetectUrls is off so
        /// text is never turned into links.
        /// </summary>
        public static RichTextBox MakeOutput(int x, int y, int w, int h)
        {
            return new RichTextBox
            {
                Bounds = new Rectangle(x, y, w, h),
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = Color.White,
                Font = new Font("Microsoft YaHei UI", 9f),
                DetectUrls = false,
                ScrollBars = RichTextBoxScrollBars.Vertical
            };
        }
    }
}
