namespace LcdTrayConverter
{
    public partial class App : System.Windows.Application
    {
    }
}
