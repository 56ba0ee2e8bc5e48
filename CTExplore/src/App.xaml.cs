using System.Windows;

namespace CTExplore
{
    public partial class App : Application
    {
    }
}
