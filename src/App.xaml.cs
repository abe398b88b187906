using System.Windows;

namespace TaltaRel
{
    public partial class App : Application
    {
    }
}
