// Stand-in for the platform's device module (Meldavel.Fennetix.Device): POSCustomTagView, which the
// files import with `using static` and use nothing of.
namespace Meldavel.Fennetix.Device
{
    public class POSCustomTagView { }
}
