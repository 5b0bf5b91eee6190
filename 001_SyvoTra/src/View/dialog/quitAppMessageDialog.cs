/*
 * A WPF window asks how to quit and stores the pressed button's choice in the public RESULT field,
 * which the caller reads after ShowDialog returns.
 */
using System.Windows;

namespace SyvoTra.View.dialog
{
    /// <summary>
    /// quitAppMessageDialog.xaml の相互作用ロジック
    /// </summary>
    public partial class quitAppMessageDialog : Window
    {
        public QUIT_RESULT_CODE RESULT;
        public quitAppMessageDialog()
        {
            InitializeComponent();
            // NONE stays if the window closes without a button press.
            RESULT = QUIT_RESULT_CODE.NONE;
        }

        private void quitUtility_Click(object sender, RoutedEventArgs e)
        {
            RESULT = QUIT_RESULT_CODE.UTILITY;
            // Setting DialogResult closes the window; both quit buttons return true, so only
            // RESULT separates them.
            this.DialogResult = true;
        }

        private void quitAll_Click(object sender, RoutedEventArgs e)
        {
            RESULT = QUIT_RESULT_CODE.All;
            this.DialogResult = true;
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            RESULT = QUIT_RESULT_CODE.CANCEL;
            // Returns false like an ordinary close, but RESULT holds CANCEL instead of NONE.
            this.DialogResult = false;
        }

        public enum QUIT_RESULT_CODE
        {
            NONE = 0,
            CANCEL = 1,
            UTILITY = 2,
            All = 3
        }
    }
}
