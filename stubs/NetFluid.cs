// Stand-in for NetFluid, Jane Doe's web application server, which no registry serves:
// only the members this application calls, served by System.Net.HttpListener.
using System;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Web;
using MimeKit;
using NetFluid.Binding;

namespace NetFluid.Binding
{
	public class RouteAttribute : Attribute
	{
		public readonly string Url;
		public readonly bool Parametrized;

		public RouteAttribute(string url, bool parametrized)
		{
			Url = url;
			Parametrized = parametrized;
		}
	}
}

namespace NetFluid
{
	public class FluidPage
	{
		internal HttpListenerContext Context;
		internal NameValueCollection Form;
		internal Stream Output;
		object[] arguments;

		public virtual void OnServerStart() { }

		public virtual void Main() { }

		public dynamic args(int index)
		{
			return arguments[index];
		}

		public void print(object value)
		{
			print(Encoding.UTF8.GetBytes(Convert.ToString(value)));
		}

		public void print(byte[] value)
		{
			Output.Write(value);
		}

		public string request(string name)
		{
			return Form[name] ?? Context.Request.QueryString[name];
		}

		public void redirect(string url)
		{
			Context.Response.Redirect(url);
		}

		public void render(string type, params object[] args)
		{
			var page = (FluidPage)Activator.CreateInstance(GetType().Assembly.GetType(type));
			page.Context = Context;
			page.Form = Form;
			page.Output = Output;
			page.arguments = args;
			page.Main();
		}

		public void sendfile(string path, string contentType)
		{
			Context.Response.ContentType = contentType ?? MimeTypes.GetMimeType(path);
			Output.Write(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, path)));
		}
	}

	public static class Engine
	{
		// Calls OnServerStart on each page class, then serves each request at prefix
		// with a new instance of the class whose Route the path falls under.
		public static void Start(Assembly application, string prefix)
		{
			var pages = application.GetTypes().Where(x => x.IsSubclassOf(typeof(FluidPage))).ToArray();
			foreach (var type in pages)
				((FluidPage)Activator.CreateInstance(type)).OnServerStart();

			var routes = pages.SelectMany(x => x.GetMethods()).Select(x => (method: x, route: x.GetCustomAttribute<RouteAttribute>()))
				.Where(x => x.route != null).ToArray();
			var listener = new HttpListener();
			listener.Prefixes.Add(prefix);
			listener.Start();
			Task.Run(async () =>
			{
				while (true)
				{
					var context = await listener.GetContextAsync();
					_ = Task.Run(() => Serve(context, routes));
				}
			});
		}

		static void Serve(HttpListenerContext context, (MethodInfo method, RouteAttribute route)[] routes)
		{
			var path = context.Request.Url.AbsolutePath;
			var (method, route) = routes.FirstOrDefault(x => x.route.Parametrized ? path.StartsWith(x.route.Url) : path == x.route.Url);
			var output = new MemoryStream();
			context.Response.ContentType = "text/html; charset=utf-8";
			try
			{
				if (method == null)
				{
					context.Response.StatusCode = 404;
				}
				else
				{
					var page = (FluidPage)Activator.CreateInstance(method.DeclaringType);
					page.Context = context;
					page.Form = HttpUtility.ParseQueryString(new StreamReader(context.Request.InputStream).ReadToEnd());
					page.Output = output;
					var segments = path.Substring(route.Url.Length)
						.Split('/', StringSplitOptions.RemoveEmptyEntries).Select(Uri.UnescapeDataString).ToArray();
					method.Invoke(page, method.GetParameters().Select(x => segments.ElementAtOrDefault(x.Position)).ToArray());
				}
			}
			catch (Exception)
			{
				context.Response.StatusCode = 500;
				output.SetLength(0);
			}
			context.Response.Close(output.ToArray(), false);
		}
	}
}
