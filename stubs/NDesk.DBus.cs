// Stand-in for NDesk.DBus, which no package registry serves: dbus-sharp-glib is the same library
// under the namespace DBus, so BusG.Init() hands on to it.
namespace NDesk.DBus
{
    public static class BusG
    {
        public static void Init ()
        {
            global::DBus.BusG.Init ();
        }
    }
}
