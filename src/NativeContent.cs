/*
 * Answers a local studio's requests in-process, without a network server. Handle takes a method,
 * absolute address, requesting origin, content type and body, and returns a NativeResponse with a
 * status, MIME type, body bytes and content-security policy. Only addresses on the fixed Origin
 * are served. POST save writes base64 data into the output folder without overwriting, and POST
 * feedback is relayed to a remote endpoint. GET serves a health check, a JSON list of saved
 * projects, files under Saved/, or static files under the root. Verify runs these paths against a
 * scratch folder and throws at the first mismatch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// Defaults describe a 200 plain-text reply with an empty body under the page policy, so handlers
/// set only what differs.
/// </summary>
internal sealed class NativeResponse
{
    public int Code = 200;
    public string Mime = "text/plain; charset=utf-8";
    public byte[] Body = new byte[0];
    public string Policy = NativeContent.PagePolicy;
}

internal sealed class NativeContent
{
    public const string Origin = "https://studio.bikepainter.local";
    /// <summary>
    /// Every response carries this policy unless it is built with another; only src/ktx2-worker.js
    /// gets WorkerPolicy instead.
    /// </summary>
    public const string PagePolicy = "default-src 'self' blob: data:; script-src 'self' 'unsafe-inline' 'wasm-unsafe-eval'; worker-src 'self' blob:; style-src 'self'; img-src 'self' blob: data:; connect-src 'self' blob: data:; object-src 'none'; base-uri 'self'; frame-ancestors 'none'";
    public const string WorkerPolicy = "default-src 'none'; script-src 'self' 'unsafe-eval'";
    public const string FeedbackAddress = "https://feedback.example/api/feedback";
    public const string SupportPage = "https://ko-fi.com/studio-maker";
    /// <summary>
    /// Feedback bodies longer than this many characters are refused with 403 before any network
    /// call is made.
    /// </summary>
    private const int FeedbackLimit = 24000;
    /// <summary>
    /// Lookups ignore case, and the table also works as an allow list: a file whose extension is
    /// missing here answers 404 even if it exists.
    /// </summary>
    private static readonly Dictionary<string,string> Mime = new Dictionary<string,string>(StringComparer.OrdinalIgnoreCase) {
        {".html","text/html; charset=utf-8"},{".js","text/javascript; charset=utf-8"},{".css","text/css; charset=utf-8"},
        {".svg","image/svg+xml"},{".wasm","application/wasm"},{".ttf","font/ttf"},{".png","image/png"},{".glb","model/gltf-binary"},
        {".json","application/json"},{".paintbay","application/octet-stream"},{".bikepaint","application/octet-stream"},
        {".zip","application/zip"},{".md","text/markdown; charset=utf-8"},{".txt","text/plain; charset=utf-8"}
    };
    private readonly string root;
    /// <summary>
    /// Backs both saving and the Saved/ URLs, and may lie outside root; it defaults to root\Saved.
    /// </summary>
    private readonly string saved;
    private readonly object saveLock = new object();
    /// <summary>
    /// MaxJsonLength also caps the raw length of a save body before it is parsed.
    /// </summary>
    private readonly JavaScriptSerializer json = new JavaScriptSerializer { MaxJsonLength = 350000000, RecursionLimit = 100 };

    /// <summary>
    /// root always ends in exactly one separator, so the later StartsWith checks cannot match a
    /// sibling such as C:\app2 when root is C:\app.
    /// </summary>
    public NativeContent(string folder, string outputFolder = null){root=Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;saved=outputFolder??Path.Combine(root,"Saved");}
    private NativeResponse Text(string text,string mime,int code){return new NativeResponse{Body=Encoding.UTF8.GetBytes(text),Mime=mime,Code=code};}

    public NativeResponse Handle(string method,string address,string requestOrigin,string contentType,string body)
    {
        // Scheme, host and port must equal Origin; an address that does not parse gets the same
        // 403.
        Uri u;if(!Uri.TryCreate(address,UriKind.Absolute,out u)||u.GetLeftPart(UriPartial.Authority)!=Origin) return Text("External requests are unavailable in the local studio.","text/plain",403);
        // Percent-decoding happens here, so %2e%2e and %5C arrive as .. and a backslash; the
        // full-path containment checks below are what reject them.
        string path=Uri.UnescapeDataString(u.AbsolutePath).TrimStart('/');
        if(method=="POST"&&path=="save")
        {
            // Origin and content type must match exactly, so "application/json; charset=utf-8" is
            // refused.
            if(requestOrigin!=Origin||contentType!="application/json"||body==null||body.Length>json.MaxJsonLength)return Text("Invalid save request.","text/plain",403);
            try
            {
                var data=json.Deserialize<Dictionary<string,string>>(body);string requested;string encoded;
                // Only letters, digits, space, underscore, dot and hyphen, 1 to 100 of them,
                // before one of three extensions; no separator can pass, so "../escape.md" fails
                // on its slash.
                if(!data.TryGetValue("filename",out requested)||!data.TryGetValue("data",out encoded)||!Regex.IsMatch(requested,@"\A[a-zA-Z0-9 _.-]{1,100}\.(paintbay|zip|md)\z"))return Text("Invalid output filename.","text/plain",400);
                byte[] bytes=Convert.FromBase64String(encoded);
                // CreateNew fails when the name is taken. That IOException is swallowed only if
                // the file exists, and then the next name is tried: Check.paintbay,
                // Check-1.paintbay, Check-2.paintbay. Any other IO error rethrows and becomes a
                // 400. The lock keeps two saves from picking the same free name.
                lock(saveLock){Directory.CreateDirectory(saved);string stem=Path.GetFileNameWithoutExtension(requested);string ext=Path.GetExtension(requested);string name=requested;for(int n=1;;n++){try{using(var f=new FileStream(Path.Combine(saved,name),FileMode.CreateNew,FileAccess.Write,FileShare.None))f.Write(bytes,0,bytes.Length);break;}catch(IOException){if(!File.Exists(Path.Combine(saved,name)))throw;name=stem+"-"+n+ext;}}return Text(json.Serialize(new{saved=true,file="Saved/"+name,name=name}),"application/json",200);} 
            }catch(Exception){return Text("Could not save. Check that the app folder is writable.","text/plain",400);}
        }
        if(method=="POST"&&path=="feedback")
        {
            // Same origin and content-type rule as save, but with the smaller limit; the error is
            // JSON so the page can read it.
            if(requestOrigin!=Origin||contentType!="application/json"||body==null||body.Length>FeedbackLimit)return Text("{\"error\":\"Invalid feedback request.\"}","application/json",403);
            return ForwardFeedback(body);
        }
        if(method!="GET")return Text("Method not allowed.","text/plain",405);
        if(path=="health")return Text("ok","text/plain",200);
        // Only .paintbay and .bikepaint files are listed, newest write first, with ISO 8601 times
        // and escaped URLs; a missing folder yields an empty JSON array.
        if(path=="projects"){object items=Directory.Exists(saved)?new DirectoryInfo(saved).GetFiles().Where(f=>IsProject(f.Name)).OrderByDescending(f=>f.LastWriteTimeUtc).Select(f=>new{name=f.Name,size=f.Length,modified=f.LastWriteTimeUtc.ToString("o"),url="Saved/"+Uri.EscapeDataString(f.Name)}).ToArray():new object[0];return Text(json.Serialize(items),"application/json",200);}
        if(path.Length==0)path="index.html";
        // The "Saved/" prefix is matched without regard to case and stripped by Substring(6), so
        // "Saved/a.zip" becomes "a.zip" under the output folder. The result must stay inside that
        // folder, have a known extension and exist; any failure, including an exception from a
        // malformed path, is a 404.
        if(path.StartsWith("Saved/",StringComparison.OrdinalIgnoreCase)){try{string savedRoot=Path.GetFullPath(saved).TrimEnd(Path.DirectorySeparatorChar)+Path.DirectorySeparatorChar;string file=Path.GetFullPath(Path.Combine(savedRoot,path.Substring(6).Replace('/',Path.DirectorySeparatorChar)));string mime;if(!file.StartsWith(savedRoot,StringComparison.OrdinalIgnoreCase)||!Mime.TryGetValue(Path.GetExtension(file),out mime)||!File.Exists(file))return Text("Not found.","text/plain",404);return new NativeResponse{Body=File.ReadAllBytes(file),Mime=mime};}catch(Exception){return Text("Not found.","text/plain",404);}}
        try
        {
            // Besides the containment and extension checks, any path with a segment named tools,
            // tests, .runtime, .npm-cache or package is reported as not found.
            string filePath=Path.GetFullPath(Path.Combine(root,path.Replace('/',Path.DirectorySeparatorChar)));string mime;if(!filePath.StartsWith(root,StringComparison.OrdinalIgnoreCase)||Regex.IsMatch(path,@"(^|[/\\])(tools|tests|\.runtime|\.npm-cache|package)([/\\]|$)",RegexOptions.IgnoreCase)||!Mime.TryGetValue(Path.GetExtension(filePath),out mime)||!File.Exists(filePath))return Text("Not found.","text/plain",404);
            // The worker script gets the narrower policy: scripts from self plus eval, and nothing
            // else.
            return new NativeResponse{Body=File.ReadAllBytes(filePath),Mime=mime,Policy=path=="src/ktx2-worker.js"?WorkerPolicy:PagePolicy};
        }catch(Exception){return Text("Not found.","text/plain",404);}
    }

    /// <summary>
    /// The remote status code is passed back to the page; a failure to reach the server at all
    /// becomes 502.
    /// </summary>
    private NativeResponse ForwardFeedback(string body)
    {
        try
        {
            // OR adds TLS 1.2 to the process-wide setting without removing protocols already
            // enabled.
            System.Net.ServicePointManager.SecurityProtocol|=System.Net.SecurityProtocolType.Tls12;
            // VELVOBEX_FEEDBACK_ADDRESS, when set, takes the place of the website address.
            var request=(System.Net.HttpWebRequest)System.Net.WebRequest.Create(Environment.GetEnvironmentVariable("VELVOBEX_FEEDBACK_ADDRESS")??FeedbackAddress);
            // Redirects are not followed, so a 3xx is relayed as it stands; both timeouts are 20
            // seconds.
            request.Method="POST";request.ContentType="application/json";request.Timeout=20000;request.ReadWriteTimeout=20000;request.UserAgent="Paintbay desktop";request.AllowAutoRedirect=false;
            byte[] bytes=Encoding.UTF8.GetBytes(body);request.ContentLength=bytes.Length;
            using(Stream stream=request.GetRequestStream())stream.Write(bytes,0,bytes.Length);
            System.Net.HttpWebResponse response;
            // HttpWebRequest throws on 4xx and 5xx. The catch keeps that response so its status
            // can be relayed, and only failures with no response, such as a timeout, reach the
            // 502.
            try{response=(System.Net.HttpWebResponse)request.GetResponse();}
            catch(System.Net.WebException problem){response=problem.Response as System.Net.HttpWebResponse;if(response==null)throw;}
            // The remote body passes through only if it is typed JSON and under 4000 characters.
            // Otherwise, for example, an HTML 500 page becomes {"error":"The website answered
            // 500"} with status 500.
            using(response)using(var reader=new StreamReader(response.GetResponseStream(),Encoding.UTF8)){string answer=reader.ReadToEnd();bool safe=(response.ContentType??"").StartsWith("application/json",StringComparison.OrdinalIgnoreCase)&&answer.Length<4000;return Text(safe?answer:"{\"error\":\"The website answered "+(int)response.StatusCode+"\"}","application/json",(int)response.StatusCode);}
        }
        catch(Exception){return Text("{\"error\":\"Paintbay could not reach its website\"}","application/json",502);}
    }

    /// <summary>
    /// Suffix test ignoring case; it decides what the projects list shows, and .md or .zip saves
    /// never appear there.
    /// </summary>
    private static bool IsProject(string name){return name.EndsWith(".paintbay",StringComparison.OrdinalIgnoreCase)||name.EndsWith(".bikepaint",StringComparison.OrdinalIgnoreCase);}

    public static void Verify(string folder)
    {
        // Each save goes through Handle with the trusted origin, exactly as the page would send
        // it.
        Directory.CreateDirectory(folder);var content=new NativeContent(folder);Func<string,string,NativeResponse> save=(name,text)=>content.Handle("POST",Origin+"/save",Origin,"application/json",new JavaScriptSerializer().Serialize(new{filename=name,data=Convert.ToBase64String(Encoding.UTF8.GetBytes(text))}));
        if(save("Check.paintbay","first").Code!=200||save("Check.paintbay","second").Code!=200||save("Feedback.md","note").Code!=200)throw new Exception("Native save failed.");
        if(File.ReadAllText(Path.Combine(folder,"Saved","Check.paintbay"))!="first"||File.ReadAllText(Path.Combine(folder,"Saved","Check-1.paintbay"))!="second")throw new Exception("Existing output was overwritten.");
        File.WriteAllText(Path.Combine(folder,"Saved","Legacy.bikepaint"),"old");
        // The GUID-named file sits in the folder's parent, where the encoded traversal attempts
        // below would land if they escaped.
        string outside="outside-"+Guid.NewGuid().ToString("N")+".txt";File.WriteAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar)),outside),"outside");
        if(save("../escape.md","invalid").Code==200||content.Handle("GET",Origin+"/%2e%2e/"+outside,"","","").Code==200||content.Handle("GET",Origin+"/Saved/..%5C..%5C"+outside,"","","").Code==200||content.Handle("GET",Origin+"/Saved/%2e%2e/%2e%2e/"+outside,"","","").Code==200)throw new Exception("Invalid path accepted.");
        if(content.Handle("POST",Origin+"/save","https://example.org","application/json","{}").Code!=403||content.Handle("GET","https://example.org/","","","").Code!=403)throw new Exception("Invalid origin accepted.");
        // All three requests fail the checks before ForwardFeedback runs, so no network call is
        // made.
        if(content.Handle("POST",Origin+"/feedback","https://example.org","application/json","{}").Code!=403||content.Handle("POST",Origin+"/feedback",Origin,"text/plain","{}").Code!=403||content.Handle("POST",Origin+"/feedback",Origin,"application/json",new string('x',FeedbackLimit+1)).Code!=403)throw new Exception("Invalid feedback request accepted.");
        // Feedback.md was saved successfully but must stay out of the list, because .md is not a
        // project extension.
        string names=Encoding.UTF8.GetString(content.Handle("GET",Origin+"/projects","","","").Body);if(!names.Contains("Check-1.paintbay")||!names.Contains("Legacy.bikepaint")||names.Contains("Feedback.md"))throw new Exception("Recent-project list failed.");
        if(content.Handle("GET",Origin+"/Saved/Legacy.bikepaint","","","").Code!=200||content.Handle("GET",Origin+"/Saved/Check-1.paintbay","","","").Code!=200)throw new Exception("Saved projects could not be reopened.");
    }
}
