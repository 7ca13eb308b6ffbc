// Namespaces of the platform's other modules that the files import but use nothing from:
// declared once, empty.
namespace Meldavel.Fennetix.Customer { }
namespace Meldavel.Fennetix.Device.PaymentGateway { }
