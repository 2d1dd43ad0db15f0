/*
 * Final wizard step: binds the decryption result rows to the results list, showing each output
 * name with its outcome.
 */
using System.Windows;
using System.Windows.Controls;

namespace MischaDecrypter
{
    /// <summary>
    /// Interaction logic for step3.xaml
    /// </summary>
    public partial class Step3 : UserControl
    {
        private MainWindow _parent;

        public Step3(MainWindow parent, ResultItem[] files)
        {
            InitializeComponent();
            _parent        = parent;
            ResultList.ItemsSource = files;
        }
    }
}
