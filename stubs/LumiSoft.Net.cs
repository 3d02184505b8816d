// Stand-in for LumiSoft.Net, which no registry serves, and for MailMessage of Jane Doe's
// refactor of its Mail namespace: only the members this application calls.
// The SMTP protocol is handed on to the SmtpServer package, parsing to MimeKit.
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Threading.Tasks;
using LumiSoft.Net.SMTP;
using LumiSoft.Net.TCP;
using MimeKit;
using SmtpServer;
using SmtpServer.Protocol;
using SmtpServer.Storage;

namespace LumiSoft.Net
{
	public enum SslMode { None }

	public class IPBindInfo
	{
		public readonly string Host;
		public readonly IPAddress IP;
		public readonly int Port;

		/// <summary>
		/// The mode and certificate are accepted but not kept, unlike LumiSoft's IPBindInfo, which
		/// stores both.
		/// </summary>
		public IPBindInfo(string host, IPAddress ip, int port, SslMode mode, X509Certificate2 certificate)
		{
			Host = host;
			IP = ip;
			Port = port;
		}
	}
}

namespace LumiSoft.Net.TCP
{
	public class TCP_ServerSessionEventArgs<T> : EventArgs
	{
		public T Session { get; init; }
	}
}

namespace LumiSoft.Net.SMTP
{
	public static class SMTP_ServiceExtensions
	{
		public const string PIPELINING = "PIPELINING", SIZE = "SIZE", _8BITMIME = "8BITMIME", BINARYMIME = "BINARYMIME", CHUNKING = "CHUNKING";
	}

	public class SMTP_Reply
	{
		public readonly int Code;
		public readonly string Text;

		public SMTP_Reply(int code, string text)
		{
			Code = code;
			Text = text;
		}
	}
}

namespace LumiSoft.Net.SMTP.Server
{
	public class SMTP_MessageEventArgs : EventArgs
	{
		public Stream Stream { get; set; }
		public SMTP_Reply Reply { get; set; }
	}

	public class SMTP_Session
	{
		public event EventHandler<SMTP_MessageEventArgs> GetMessageStream;
		public event EventHandler<SMTP_MessageEventArgs> MessageStoringCompleted;

		internal SMTP_Reply Store(ReadOnlySequence<byte> message)
		{
			var e = new SMTP_MessageEventArgs();
			GetMessageStream(this, e);
			foreach (var segment in message)
				e.Stream.Write(segment.Span);
			MessageStoringCompleted(this, e);
			return e.Reply;
		}
	}

	public class SMTP_Server : MessageStore
	{
		public IPBindInfo[] Bindings { get; set; }
		public int MaxConnections { get; set; }
		public int MaxConnectionsPerIP { get; set; }
		public int MaxRecipients { get; set; }
		public int MaxBadCommands { get; set; }
		public string[] ServiceExtentions { get; set; }
		public event EventHandler<TCP_ServerSessionEventArgs<SMTP_Session>> SessionCreated;

		/// <summary>
		/// Only Bindings and MaxBadCommands are applied. MaxConnections, MaxConnectionsPerIP,
		/// MaxRecipients and ServiceExtentions are set but ignored, unlike LumiSoft's SMTP_Server,
		/// which enforces the limits and advertises the extensions.
		/// </summary>
		public void Start()
		{
			var options = new SmtpServerOptionsBuilder().ServerName(Bindings[0].Host).MaxRetryCount(MaxBadCommands);
			foreach (var binding in Bindings)
				options.Endpoint(x => x.Endpoint(new IPEndPoint(binding.IP, binding.Port)));
			var services = new SmtpServer.ComponentModel.ServiceProvider();
			services.Add(this);
			var server = new SmtpServer.SmtpServer(options.Build(), services);
			server.SessionCreated += (s, e) =>
			{
				var session = new SMTP_Session();
				e.Context.Properties[nameof(SMTP_Session)] = session;
				SessionCreated?.Invoke(this, new TCP_ServerSessionEventArgs<SMTP_Session> { Session = session });
			};
			server.StartAsync(CancellationToken.None);
		}

		public override Task<SmtpResponse> SaveAsync(ISessionContext context, IMessageTransaction transaction, ReadOnlySequence<byte> buffer, CancellationToken cancellationToken)
		{
			var reply = ((SMTP_Session)context.Properties[nameof(SMTP_Session)]).Store(buffer);
			return Task.FromResult(reply == null ? SmtpResponse.Ok : new SmtpResponse((SmtpReplyCode)reply.Code, reply.Text));
		}
	}
}

namespace LumiSoft.Net.Mail
{
	public class MailMessage
	{
		public string Id { get; init; }
		public string From { get; init; }
		public IEnumerable<MailboxAddress> To { get; init; }
		public string Subject { get; init; }
		public DateTime Date { get; init; }
		public string BodyText { get; init; }
		public string BodyHtml { get; init; }

		public static MailMessage ParseFromStream(Stream stream)
		{
			var message = MimeMessage.Load(stream);
			return new MailMessage
			{
				Id = message.MessageId ?? MimeKit.Utils.MimeUtils.GenerateMessageId(),
				From = message.From.ToString(),
				To = message.To.Mailboxes,
				Subject = message.Subject,
				Date = message.Date.LocalDateTime,
				BodyText = Body(message.TextBody),
				BodyHtml = Body(message.HtmlBody)
			};
		}

		// An empty body counts as none, so that the message page says so.
		static string Body(string text)
		{
			return string.IsNullOrEmpty(text) ? null : text;
		}
	}
}
