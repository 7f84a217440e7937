// Stand-in for WebView2 (the Edge renderer control, Windows only): Microsoft.Web.WebView2.WinForms.WebView2
// and the Microsoft.Web.WebView2.Core members DashboardForm calls. It renders no HTML: the control shows,
// as plain text, the last script it was handed (the dashboard's payload JSON), so the data can be seen.
using System;
using System.Drawing;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
	public class CoreWebView2Environment
	{
		public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder = null, string userDataFolder = null, object options = null)
		{
			return Task.FromResult(new CoreWebView2Environment());
		}
	}

	public class CoreWebView2WebMessageReceivedEventArgs : EventArgs
	{
		private readonly string message;

		public CoreWebView2WebMessageReceivedEventArgs(string message)
		{
			this.message = message;
		}

		public string TryGetWebMessageAsString()
		{
			return message;
		}
	}

	public class CoreWebView2
	{
		private readonly WinForms.WebView2 owner;

		internal CoreWebView2(WinForms.WebView2 owner)
		{
			this.owner = owner;
		}

		public event EventHandler<CoreWebView2WebMessageReceivedEventArgs> WebMessageReceived;

		/// <summary>
		/// Shows the script as the control's text; nothing runs it, so the result is null.
		/// </summary>
		public Task<string> ExecuteScriptAsync(string javaScript)
		{
			owner.Text = javaScript;
			return Task.FromResult<string>(null);
		}
	}
}

namespace Microsoft.Web.WebView2.WinForms
{
	public class WebView2 : Control
	{
		private readonly TextBox view = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, WordWrap = true, BackColor = Color.FromArgb(15, 23, 42), ForeColor = Color.FromArgb(226, 232, 240) };

		public WebView2()
		{
			Controls.Add(view);
		}

		// Mono lays out no docked child inside a plain Control, so the text view is sized here.
		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			view.Bounds = ClientRectangle;
		}

		public CoreWebView2 CoreWebView2 { get; private set; }

		public override string Text
		{
			get { return view.Text; }
			set { view.Text = value; }
		}

		public Task EnsureCoreWebView2Async(CoreWebView2Environment environment = null)
		{
			if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
			return Task.FromResult(0);
		}

		/// <summary>
		/// The page is not rendered; its data arrives through the scripts.
		/// </summary>
		public void NavigateToString(string htmlContent)
		{
		}
	}
}
