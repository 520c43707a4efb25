/*
 * Stand-in for the unserved Awesome.Iiko.ViewSession library: how the view session is attached
 * to the host's process. Only the mode the plug-in uses is here.
 */
namespace Awesome.Iiko.ViewSession.Enums
{
    public enum ProcessAttachingType
    {
        /// <summary>
        /// WPF windows of a plug-in, shown on the session's own STA thread.
        /// </summary>
        WpfAppForPlugin
    }
}
