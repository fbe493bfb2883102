using System.Windows;

namespace Ixdano.Windows;

public partial class LicenseWindow : Window
{
}
