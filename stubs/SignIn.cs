// STAND-IN for the larger program's sign-in, which is not here: SignIn.axd?user=U&systype=H&groups=a,b
// signs user U of hospital H in for this session, in the groups listed, with no password check.
// It stores the values under the session keys that UserInfo (src/App_Code) reads.
using System.Web;
using System.Web.SessionState;

public class SignInHandler : IHttpHandler, IRequiresSessionState
{
    public bool IsReusable { get { return true; } }

    public void ProcessRequest(HttpContext context)
    {
        var request = context.Request;
        context.Session["login_UserId"] = request["user"] ?? "";
        context.Session["login_SysType"] = request["systype"] ?? "";
        context.Session["login_Groups"] = (request["groups"] ?? "").Split(',');
        context.Response.ContentType = "text/plain";
        context.Response.Write("signed in: " + context.Session["login_UserId"]);
    }
}
