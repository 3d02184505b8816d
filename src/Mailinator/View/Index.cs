/*
 * Renders HTML pages with a shared layout. The base page writes the surrounding document and calls
 * the virtual Content between the header and the footer, so a subclass replaces only the inner
 * part. The default inner part is a form that posts a box name. The derived page lists one
 * mailbox's messages, taken from its arguments.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.CodeDom;
using NetFluid;
using LumiSoft.Net.Mail;

namespace Mailinator.View
{
	[Serializable]
	public class Index : FluidPage
	{
		public virtual void Content()
		{
print(@"
<h1>let them eat spam, again :)</h1>
<form method=""post"">
<h2>Check your Inbox!</h2>
<input type=""text"" name=""box"" /><input type=""submit"" value=""GO"" />
</form>");
		}

		public override void Main()
		{
print(@"
<!doctype html>
<html>
<head>
<title>
Fluidanator - Mailinator clone powered by NetFluid
</title>
<link rel=""stylesheet"" type=""text/css"" href=""/style.css"" media=""screen"" />
</head>
<body>
<header>
<a href=""http://netfluid.org"">
<img src=""http://netfluid.org/logo.png"" alt=""NetFluid logo"" />
</a>
<br />
<a href=""/""><h1>Fluidanator</h1></a>
</header>
<div id=""content"">");

   Content();

print(@"
</div>
<footer>
<a href=""http://netfluid.org"">NetFluid</a> &copy; Jane Doe 2009-2012
<br />
SMTP Server library from LumiSoft.Net by <a href=""http://www.lumisoft.ee"">LumiSoft</a> (LumiSoft.Net.Mail namaspace refactored by Jane Doe)
<br />
Based on the original idea of <a href=""http://www.mailinator.com"">Mailinator</a> by John Roe
</footer>
</body>
</html>");

		}
	}

	[Serializable]
	public class Box : Index 
	{
        /// <summary>
        /// Converts any value to text before HTML-encoding it, so message fields of any type can be
        /// escaped the same way.
        /// </summary>
        private static string Html(object value)
        {
            return System.Net.WebUtility.HtmlEncode(Convert.ToString(value));
        }

        public override void Content()
        {
print(@"
<div><a href=""/");
// The box name goes into a URL path here, so it is percent-escaped, while the heading below
// HTML-encodes the same value.
print(Uri.EscapeDataString(args(0)));
print(@""">");
print(@"<h1>");
print(Html(args(0)));
print(@"</h1>
</a>
</div>");

// Count() enumerates the sequence once to choose between the empty notice and the list, and the
// loop then reads args(1) again.
IEnumerable<MailMessage> messages = args(1);
if(messages.Count() == 0){
print(@"
<div>
<h2>Empty mailbox</h2>
</div>");
}

else{
foreach (var msg in args(1))
{
print(@"
<div><a href=""/");
print(Uri.EscapeDataString(args(0)));
print(@"/");
print(Html(msg.Id));
print(@""">
<span>");
print(Html(msg.From));
print(@"
</span>
<span>");
print(Html(msg.Subject));
print(@"
</span>
<span>");
print(msg.Date);
print(@"
</span>
</a>
</div>");
}
}
        }

        /// <summary>
        /// Defers to the base layout, which calls this class's Content override.
        /// </summary>
        public override void Main()
        {
            base.Main();
        }
    }
}
