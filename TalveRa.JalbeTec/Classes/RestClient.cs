/*
 * Sends one HTTP request to EndPoint through HttpWebRequest and returns the response body as a
 * string. The constructors only preset the properties: GET, a text/json content type, an empty
 * body and no proxy unless given. Callers may change any of them before each MakeRequest.
 */
using System; 
using System.Net; 
using System.Text;
using System.IO;
    
namespace TalveRa.JalbeTec.Classes;
public class RestClient 
{
    public string EndPoint { get; set; }
    public HttpVerb Method { get; set; }
    public string ContentType { get; set; }
    public string PostData { get; set; }
    public WebProxy Proxy { get; set; }

    public RestClient()
    {
        EndPoint = "";
        Method = HttpVerb.GET;
        ContentType = "text/json";
        PostData = "";
        Proxy = null;
    }

    public RestClient(string endpoint, WebProxy pr = null)
    {
        EndPoint = endpoint;
        Method = HttpVerb.GET;
        ContentType = "text/json";
        PostData = "";
        Proxy = pr;
    }

    public RestClient(string endpoint, HttpVerb method, WebProxy pr = null)
    {
        EndPoint = endpoint;
        Method = method;
        ContentType = "text/json";
        PostData = "";
        Proxy = pr;
    }

    public RestClient(string endpoint, HttpVerb method, string postData, WebProxy pr = null)
    {
        EndPoint = endpoint;
        Method = method;
        ContentType = "text/json";
        PostData = postData;
        Proxy = pr;
    }

    public string MakeRequest() => MakeRequest("");

    public string MakeRequest(string parameters)
    {
        // parameters is appended to EndPoint exactly as given, with no separator, so it must bring
        // its own ? or /.
        var request = (HttpWebRequest)WebRequest.Create(EndPoint + parameters);
        request.Method = Method.ToString();
        request.ContentLength = 0;
        request.ContentType = ContentType;
        request.Proxy = Proxy;
        request.Timeout = 300000;

        // A body is written only for a POST with non-empty PostData. It is encoded as ISO-8859-1
        // and ContentLength is set to its byte count; otherwise the request has no body. The
        // timeout is 300000 ms, which is five minutes.
        if (!string.IsNullOrEmpty(PostData) && Method == HttpVerb.POST)
        {
            var encoding = Encoding.GetEncoding("iso-8859-1");
            var postArr = encoding.GetBytes(PostData);

            request.ContentLength = postArr.Length;
            using var newStream = request.GetRequestStream();
            newStream.Write(postArr, 0, postArr.Length);
        }

        using var response = (HttpWebResponse)request.GetResponse();

        // GetResponse already throws WebException for error statuses. This check turns any other
        // non-OK response, such as 204, into an ApplicationException.
        if (response.StatusCode != HttpStatusCode.OK)
        {
            throw new ApplicationException(string.Format(
                                       "Request failed. Received HTTP {0}",
                                       response.StatusCode));
        }

        using var responseStream = response.GetResponseStream();
        if (responseStream == null)
        {
            return string.Empty;
        }

        using var reader = new StreamReader(responseStream);
        return reader.ReadToEnd();
    }
}

public enum HttpVerb
{
    GET,
    POST
}
