using System.Windows;

namespace ElveLix
{
    public partial class App : Application
    {
    }
}
