/*
 * Lists four kinds of web request; an unset value defaults to Document.
 */
namespace RenveNex.Core.Web;

public enum RequestKind
{
    Document,
    SubResource,
    ServiceWorker,
    Prefetch
}
