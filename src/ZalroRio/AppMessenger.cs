/*
 * A messenger bound to an AppPortal that creates AppManager instances and re-exposes its manager
 * and portal under those app types by casting the base values.
 */
namespace ZalroRio
{
    public class AppMessenger : ChatMessenger
    {
        public AppMessenger( AppPortal portal ) : base( portal)
        {
        }

        protected override ChatManager CreateManagerInstance()
        {
            return new AppManager(this);
        }

        public new AppManager Manager
        {
            get { return (AppManager)base.Manager; }
        }

        public new AppPortal Portal
        {
            get { return (AppPortal)base.Portal; }
        }
    }
}
