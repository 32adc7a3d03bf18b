/*
 * Holds three settings: two display flags and an auto-start value kept as text.
 */
namespace DorriLor.Core.Library.Classes
{
    public class DorriLorSettings
    {
        public bool displaySplashScreen { get; set; }
        public bool displayExitButton { get; set; }
        public string autoStart { get; set; }
    }
}
