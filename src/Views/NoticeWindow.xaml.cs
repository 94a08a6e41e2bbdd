/*
 * Shows a small notice window whose title, message and button label come from the constructor, and
 * an optional hint line set through Hint.
 */
using System.Windows;

namespace SydeRel.Views
{
    // Kleiner Hinweisdialog; OK (IsCancel) schliesst ihn.
    public partial class NoticeWindow : Window
    {
        public NoticeWindow(string title, string text, string okText)
        {
            InitializeComponent();
            Title = title;
            MessageText.Text = text;
            OkButton.Content = okText;
        }

        public string Hint
        {
            get => HintText.Text;
            // An empty or null hint collapses the hint line instead of leaving a blank gap.
            set { HintText.Text = value; HintText.Visibility = string.IsNullOrEmpty(value) ? Visibility.Collapsed : Visibility.Visible; }
        }
    }
}
