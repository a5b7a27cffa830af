// Stand-in for the licence server: not that server. It listens on this machine
// (http://localhost:5080/, or the prefix given as the first argument) and refuses every key: each
// POST /api/users/validate-token gets {"success":false}, anything else 404.
using System;
using System.Net;
using System.Text;

var listener = new HttpListener();
listener.Prefixes.Add(args.Length > 0 ? args[0] : "http://localhost:5080/");
listener.Start();
Console.WriteLine("Licence stand-in listening on " + string.Join(" ", listener.Prefixes) + " (refuses every key)");
while (true)
{
	var context = listener.GetContext();
	var request = context.Request;
	Console.WriteLine($"{request.HttpMethod} {request.Url.AbsolutePath}: refused");
	if (request.HttpMethod == "POST" && request.Url.AbsolutePath == "/api/users/validate-token")
	{
		byte[] body = Encoding.UTF8.GetBytes("{\"success\":false}");
		context.Response.ContentType = "application/json";
		context.Response.OutputStream.Write(body, 0, body.Length);
	}
	else context.Response.StatusCode = 404;
	context.Response.Close();
}
