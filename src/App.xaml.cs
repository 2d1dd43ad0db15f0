using System.Windows;

namespace MischaDecrypter {
    public partial class App : Application { }
}
