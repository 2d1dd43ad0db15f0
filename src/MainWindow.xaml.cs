/*
 * Hosts the wizard in one window: the constructor shows the file-selection step, and each step
 * shows the next through ShowStep.
 */
using System.Windows;
using System.Windows.Controls;

namespace MischaDecrypter
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>
    public partial class MainWindow : Window
    {
        public MainWindow()
        {
            InitializeComponent();
            ShowStep(new Step1(this));
        }

        public void ShowStep(object content)
        {
            this.StepContent.Content = content;
        }
    }
}
