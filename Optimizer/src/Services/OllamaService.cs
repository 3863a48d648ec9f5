using System.Net;
using Optimizer.Utils;

namespace Optimizer.Services;

public sealed class OllamaService
{
    /// <summary>
    /// True when a local Ollama server answers on its default port within the timeout. Nothing
    /// listening is the usual case and is not logged.
    /// </summary>
    public bool IsRunning()
    {
        try
        {
            var request = (HttpWebRequest)WebRequest.Create("http://localhost:11434/api/version");
            request.Timeout = 1500;
            // No proxy: a system proxy must not answer for localhost.
            request.Proxy = null;
            using var response = (HttpWebResponse)request.GetResponse();
            return response.StatusCode == HttpStatusCode.OK;
        }
        catch (WebException)
        {
            return false;
        }
        catch (Exception ex)
        {
            Logger.Log(ex);
            return false;
        }
    }
}
