// What the WPF build generates from src/MainWindow.xaml, for tests where WPF does not run:
// the named controls as holders of their values, and an empty InitializeComponent.
using System.Windows.Controls;

namespace System.Windows
{
    /// <summary>
    /// Empty, since the tests only pass a new instance as the handler's second argument.
    /// </summary>
    public class RoutedEventArgs
    {
    }
}

namespace System.Windows.Controls
{
    public class TextBox
    {
        /// <summary>
        /// Starts as an empty string, so a field a test leaves unfilled reads as "" rather than
        /// null.
        /// </summary>
        public string Text { get; set; } = "";
    }

    public class CheckBox
    {
        /// <summary>
        /// Defaults to false, so a box a test does not set counts as unticked.
        /// </summary>
        public bool? IsChecked { get; set; } = false;
    }

    public class Label
    {
        /// <summary>
        /// Holds whatever a handler writes, which the tests compare with the expected status text.
        /// </summary>
        public object Content { get; set; }
    }
}

namespace JiraSyncIssueWPF
{
    public partial class MainWindow
    {
        /// <summary>
        /// Internal, so code in the same assembly, such as JobTests, can fill them directly.
        /// </summary>
        internal TextBox copyJiraSrc = new TextBox(), copyJiraDest = new TextBox(), nameProjectSource = new TextBox(),
            nameProjectDestination = new TextBox(), nameKey = new TextBox(), nameAuthorSrc = new TextBox(),
            nameAuthorDst = new TextBox(), namePassSrc = new TextBox(), namePassDst = new TextBox(), typeTask = new TextBox();

        internal CheckBox checkComments = new CheckBox();

        internal TextBox comJiraSrc = new TextBox(), comJiraDest = new TextBox(), comProjSource = new TextBox(),
            comProjDestination = new TextBox(), comKeySrc = new TextBox(), comKeyDst = new TextBox(), comAuthorSrc = new TextBox(),
            comAuthorDst = new TextBox(), comPassSrc = new TextBox(), comPassDst = new TextBox();

        internal Label deb = new Label(), comDeb = new Label();

        /// <summary>
        /// Empty, so constructing MainWindow builds no UI; the controls already exist from the
        /// field initializers.
        /// </summary>
        private void InitializeComponent()
        {
        }
    }
}
