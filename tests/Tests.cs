/*
 * These tests drive the mail web application end to end. A static constructor starts the page
 * engine once for the class, an HTTP client reads pages and posts forms, and a raw TCP client
 * speaks SMTP to localhost:25 to deliver messages. Each test builds fresh mailbox names from a
 * GUID, because all tests share one in-memory message store. The cleaner test uses reflection to
 * reach Mailinator's private static timer and dictionary, speeds the timer up, then slows it down
 * again.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using LumiSoft.Net.Mail;
using Xunit;

// The program as Program starts it, on a test prefix; mail goes to its SMTP server on localhost:25.
public class Tests
{
	/// <summary>
	/// Redirects are not followed, so a test can check the 302 status and its Location header.
	/// </summary>
	static readonly HttpClient Http = new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { BaseAddress = new Uri("http://localhost:8081/") };

	static Tests()
	{
		// Port 8081 keeps the tests off the 8080 default that Program uses.
		NetFluid.Engine.Start(typeof(Mailinator.Mailinator).Assembly, "http://localhost:8081/");
	}

	static string Get(string path)
	{
		// GetStringAsync throws on a non-success status, so a 404 or 500 page fails the test.
		return Http.GetStringAsync(path).Result;
	}

	static Task<HttpResponseMessage> Post(string path, string name, string value)
	{
		return Http.PostAsync(path, new FormUrlEncodedContent(new Dictionary<string, string> { [name] = value }));
	}

	// Sends a message over SMTP and returns the reply to its data.
	static string Send(string message)
	{
		using var client = new TcpClient("localhost", 25);
		var reader = new StreamReader(client.GetStream());
		var writer = new StreamWriter(client.GetStream()) { AutoFlush = true };
		// A multi-line SMTP reply marks each continuation line with '-' after its three-digit
		// code, as in "250-PIPELINING". This loop reads up to the final line, so the next command
		// starts on a fresh reply.
		string Reply(string command)
		{
			writer.Write(command + "\r\n");
			var line = reader.ReadLine();
			while (line[3] == '-')
				line = reader.ReadLine();
			return line;
		}
		// Reads the server greeting before the first command is sent.
		reader.ReadLine();
		Reply("EHLO test");
		Reply("MAIL FROM:<sender@test>");
		Reply("RCPT TO:<x@localhost>");
		Reply("DATA");
		// The lone dot ends DATA. The reply to it carries the store result, such as 250 or 552.
		// Replies to the earlier commands are not checked.
		return Reply(message + "\r\n.");
	}

	static string Mail(string to, string id, string date, string rest)
	{
		// A rest that starts with "\r\n" puts the blank line between the headers and a body. With
		// an empty rest, the message has no body at all.
		return Send($"Message-ID: <{id}@test>\r\nFrom: sender@test\r\nTo: {to}\r\nDate: {date}\r\nSubject: Greetings\r\n{rest}");
	}

	static string Box()
	{
		// The "N" format gives 32 hex digits with no hyphens.
		return "box" + Guid.NewGuid().ToString("N");
	}

	[Fact]
	public void HomePageHoldsTheForm()
	{
		Assert.Contains("<h2>Check your Inbox!</h2>\n<input type=\"text\" name=\"box\" />", Get(""));
	}

	[Fact]
	public async Task FormRedirectsToTheBoxOrShowsTheHomePageAgain()
	{
		var response = await Post("", "box", "bob");
		Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
		Assert.Equal("/bob", response.Headers.Location.OriginalString);
		// A box name that starts with a slash must come back escaped as %2F, so the redirect stays
		// on this host.
		Assert.Equal("/%2Fevil.example", (await Post("", "box", "/evil.example")).Headers.Location.OriginalString);
		Assert.DoesNotContain("//evil.example", Get("%2Fevil.example"));
		Assert.Contains("Check your Inbox!", await (await Post("", "box", "")).Content.ReadAsStringAsync());
	}

	[Fact]
	public async Task StylesheetIsCss()
	{
		Assert.Equal("text/css", (await Http.GetAsync("style.css")).Content.Headers.ContentType.MediaType);
	}

	[Fact]
	public void MailIsListedUnderEachLocalRecipient()
	{
		string a = Box(), b = Box(), c = Box(), date = DateTime.UtcNow.ToString("R");
		// The test expects the localhost and spam.mailbox.example recipients to be listed, and the
		// other.example recipient not.
		Assert.StartsWith("250", Mail($"{a}@localhost, {b}@spam.mailbox.example, {c}@other.example", "one", date, "\r\nHello"));
		foreach (var box in new[] { a, b })
		{
			var page = Get(box);
			Assert.Contains($"<a href=\"/{box}/one@test\">", page);
			Assert.Contains("sender@test", page);
			Assert.Contains("Greetings", page);
			// The page is expected to show the date as DateTime.Parse renders it, in local time
			// and the current culture.
			Assert.Contains(DateTime.Parse(date).ToString(), page);
		}
		Assert.Contains("Empty mailbox", Get(c));
	}

	[Fact]
	public void MessageShowsTextElseHtmlElseEmpty()
	{
		string box = Box(), date = DateTime.UtcNow.ToString("R");
		// The first part has no headers, so it counts as plain text. The message page must show it
		// and not the HTML part.
		Mail(box + "@localhost", "both", date, "Content-Type: multipart/alternative; boundary=b\r\n\r\n--b\r\n\r\nplain\r\n--b\r\nContent-Type: text/html\r\n\r\n<b>rich</b>\r\n--b--");
		Mail(box + "@localhost", "html", date, "Content-Type: text/html\r\n\r\n<b>rich</b>");
		Mail(box + "@localhost", "none", date, "");
		var both = Get(box + "/both@test");
		Assert.Contains("plain", both);
		Assert.DoesNotContain("rich", both);
		Assert.Contains("<b>rich</b>", Get(box + "/html@test"));
		Assert.Contains("Empty message", Get(box + "/none@test"));
		// An id with no stored message gives the same page as a message with no body.
		Assert.Contains("Empty message", Get(box + "/missing@test"));
	}

	[Fact]
	public async Task DeleteRemovesTheMessage()
	{
		var box = Box();
		Mail(box + "@localhost", "gone", DateTime.UtcNow.ToString("R"), "\r\nHello");
		Assert.Contains("Empty mailbox", await (await Post(box + "/gone@test", "action", "Delete")).Content.ReadAsStringAsync());
	}

	[Fact]
	public void UnparsableMessageIsAnswered552()
	{
		Assert.StartsWith("552", Send("just one line of text"));
	}

	[Fact]
	public void CleanerDropsOldMessagesAndEmptyBoxes()
	{
		string mixed = Box(), old = Box(), hourAgo = DateTime.UtcNow.AddHours(-1).ToString("R");
		// Box old gets only the hour-old message, while mixed gets both it and a current one.
		// After cleaning, old should be gone entirely and mixed should keep only "new".
		Mail($"{mixed}@localhost, {old}@localhost", "old", hourAgo, "\r\nHello");
		Mail(mixed + "@localhost", "new", DateTime.UtcNow.ToString("R"), "\r\nHello");
		var type = typeof(Mailinator.Mailinator);
		var cleaner = (System.Timers.Timer)type.GetField("Cleaner", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		var messages = (ConcurrentDictionary<string, List<MailMessage>>)type.GetField("Messages", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
		// Setting Interval on a running System.Timers.Timer restarts its count, so the cleaner
		// fires within about 100 ms. SpinUntil then waits up to 10 seconds.
		cleaner.Interval = 100;
		Assert.True(SpinWait.SpinUntil(() => !messages.ContainsKey(old), 10000));
		cleaner.Interval = 600000;
		var page = Get(mixed);
		Assert.Contains("/new@test", page);
		Assert.DoesNotContain("/old@test", page);
	}
}
