// Stand-in for the 주문비서 sign-in and licence server, which can't be had here.
// It always refuses: every request gets 403 and {"message": ...}. It never grants a session.
// Usage: auth-server <prefix>, e.g. auth-server http://127.0.0.1:5080/api/
using System;
using System.Net;
using System.Text;

string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5080/api/";
using var listener = new HttpListener();
listener.Prefixes.Add(prefix);
listener.Start();
Console.WriteLine($"listening on {prefix}");

byte[] refusal = Encoding.UTF8.GetBytes("{\"message\":\"대체 인증 서버입니다. 로그인과 체험을 허가하지 않습니다.\"}");
while (true)
{
    HttpListenerContext context = listener.GetContext();
    Console.WriteLine($"{context.Request.HttpMethod} {context.Request.Url?.AbsolutePath}: refused");
    context.Response.StatusCode = 403;
    context.Response.ContentType = "application/json; charset=utf-8";
    context.Response.OutputStream.Write(refusal);
    context.Response.Close();
}
