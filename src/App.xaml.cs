using System.Windows;

namespace MsCssPro.Replace
{
    public partial class App : Application
    {
    }
}
