/*
 * Serves pages for the new-tab scheme from memory: Create turns the request URL into a name, asks
 * NewTabResponder for a response, and wraps it in an Answer whose Skip and Read share one position
 * in the body bytes.
 */
using RenveNex.Desktop.Connections.Web.NewTab;
using Xilium.CefGlue;

namespace RenveNex.Desktop.Connections.Web.Chromium;

public sealed class NewTabSchemeHandlerFactory : CefSchemeHandlerFactory
{
    protected override CefResourceHandler Create(
        CefBrowser browser,
        CefFrame frame,
        string schemeName,
        CefRequest request) => new Answer(NewTabResponder.Respond(NewTabResponder.NameOf(request.Url)));

    private sealed class Answer : CefResourceHandler
    {
        private readonly NewTabResponse _response;
        private int _position;

        public Answer(NewTabResponse response) => _response = response;

        protected override bool Open(CefRequest request, out bool handleRequest, CefCallback callback)
        {
            // Handled synchronously: the body is already in memory, so the callback is never used.
            handleRequest = true;
            return true;
        }

        protected override void GetResponseHeaders(CefResponse response, out long responseLength, out string? redirectUrl)
        {
            response.Status = _response.Status;
            // Any status other than 200 gets the text Not Found, whatever the actual code.
            response.StatusText = _response.Status == 200 ? "OK" : "Not Found";
            response.MimeType = _response.MimeType;
            if (_response.Charset is not null)
                response.Charset = _response.Charset;

            responseLength = _response.Body.Length;
            redirectUrl = null;
        }

        protected override bool Skip(long bytesToSkip, out long bytesSkipped, CefResourceSkipCallback callback)
        {
            // Clamped to what is left: with a 100-byte body at position 90, a request to skip 50
            // skips 10.
            var skipped = (int)Math.Min(bytesToSkip, _response.Body.Length - _position);
            _position += skipped;
            bytesSkipped = skipped;
            return skipped > 0;
        }

        protected override bool Read(Stream output, int bytesToRead, out int bytesRead, CefResourceReadCallback callback)
        {
            bytesRead = Math.Min(bytesToRead, _response.Body.Length - _position);
            if (bytesRead <= 0)
            {
                bytesRead = 0;
                // Returning false with zero bytes read tells CEF the body is finished.
                return false;
            }

            output.Write(_response.Body, _position, bytesRead);
            _position += bytesRead;
            return true;
        }

        protected override void Cancel()
        {
        }
    }
}
