/*
 * Status and cache-related headers of a loaded document's response.
 */
namespace RenveNex.App.Connections.Web;

public sealed record DocumentResponse(int Status, string CacheControl, string Age, string CacheStatus, string Server);
