/*
 * Builds the shared layout of the dialogs. Dialog sets the form's fixed look, Header, Body and
 * Footer each build one auto-sized panel, and Compose stacks the three into a padded page on the
 * form. Say updates a status label afterwards. The panels come from Stack, a top-down
 * FlowLayoutPanel that does not wrap, so controls appear in the order they are passed.
 */
using System.Drawing;
using System.Windows.Forms;

namespace EvlaRio.Outlook
{
    /// <summary>Das einheitliche Aussehen der Dialoge: Kopf, Inhalt, Fuß mit Schaltflächen.</summary>
    static class Look
    {
        public static readonly Color Ink = Color.FromArgb(32, 32, 32);
        public static readonly Color Error = Color.FromArgb(192, 0, 0);
        static readonly Font Text = new Font(FontFamily.GenericSansSerif, 9f);
        static readonly Font Title = new Font(FontFamily.GenericSansSerif, 12f, FontStyle.Bold);

        public static void Dialog(Form form, string title, Image icon)
        {
            form.Text = title;
            form.Font = Text;
            form.FormBorderStyle = FormBorderStyle.FixedDialog;
            form.MaximizeBox = false;
            form.MinimizeBox = false;
            form.ShowIcon = false;
            form.BackColor = Color.White;
            form.AutoSize = true;
            // With AutoSize and GrowAndShrink, the form takes the size of the composed page
            // instead of a fixed size.
            form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
        }

        /// <summary>Ein Text, der in der angegebenen Breite umbricht.</summary>
        public static Label Note(string text, int width, Color color, Padding margin) => new Label
        {
            Text = text,
            ForeColor = color,
            AutoSize = true,
            MaximumSize = new Size(width, 0),
            Margin = margin
        };

        /// <summary>
        /// The left margin of 8 spaces the button from a control placed before it in Footer.
        /// </summary>
        public static Button Primary(string text) => new Button
        {
            Text = text,
            AutoSize = true,
            MinimumSize = new Size(96, 28),
            Margin = new Padding(8, 0, 0, 0)
        };

        public static Control Header(string title, string text, Image icon, int width)
        {
            // Both labels wrap at the width left after the icon and the picture's right margin of
            // 12; a width of 400 with a 32-pixel icon gives 356.
            var words = Stack(Note(title, width - icon.Width - 12, Ink, new Padding(0, 0, 0, 4)), Note(text, width - icon.Width - 12, Ink, Padding.Empty));
            ((Label)words.Controls[0]).Font = Title;
            var header = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 16) };
            header.Controls.Add(new PictureBox { Image = icon, Size = icon.Size, Margin = new Padding(0, 0, 12, 0) });
            header.Controls.Add(words);
            return header;
        }

        public static Control Body(params Control[] controls) => Stack(controls);

        /// <summary>Links ein Zusatz (darf fehlen), rechts die Schaltfläche.</summary>
        public static Control Footer(Control left, Control right)
        {
            var footer = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = Padding.Empty };
            // Without a left control the footer holds only the button.
            if (left != null) footer.Controls.Add(left);
            footer.Controls.Add(right);
            return footer;
        }

        public static void Compose(Form form, Control header, Control body, Control footer)
        {
            // Header, body and footer appear top to bottom in this order; the page's padding of 20
            // surrounds all three.
            var page = Stack(header, body, footer);
            page.Padding = new Padding(20);
            form.Controls.Add(page);
        }

        /// <summary>Zeigt den Text im Feld; Fehler in Rot.</summary>
        public static void Say(Label label, string text, bool error)
        {
            label.ForeColor = error ? Error : Ink;
            label.Text = text;
        }

        static FlowLayoutPanel Stack(params Control[] controls)
        {
            var stack = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = Padding.Empty };
            stack.Controls.AddRange(controls);
            return stack;
        }
    }
}
