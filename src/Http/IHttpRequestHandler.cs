/*
 * Handles one HttpListener request through its context, which carries the request and the
 * response.
 */
using System.Net;



namespace Common.Http
{
  public interface IHttpRequestHandler
  {
    void Handle(HttpListenerContext pContext);
  }
}
