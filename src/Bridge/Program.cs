/*
 * Starts the Windows Forms application: it hooks process-wide exception handlers, lets only one
 * instance run by means of a named mutex, logs start and exit, and runs the main form. Both
 * handlers go through ShowFatalError, which logs the exception and shows an error dialog.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Windows.Forms;
using App;
using VelnoLin;

namespace Bridge
{
	internal static class Program
	{
		[STAThread]
		private static void Main()
		{
			// The ?? stores each delegate in a static field on first use, so the same instance is
			// reused if this line runs again.
			Application.ThreadException += ExceptionHandlers.ThreadExceptionHandler ?? (ExceptionHandlers.ThreadExceptionHandler = new ThreadExceptionEventHandler(ExceptionHandlers.Instance.OnThreadException));
			AppDomain.CurrentDomain.UnhandledException += ExceptionHandlers.UnhandledExceptionHandler ?? (ExceptionHandlers.UnhandledExceptionHandler = new UnhandledExceptionEventHandler(ExceptionHandlers.Instance.OnUnhandledException));
			// Must be set before any form is created; it sends UI-thread exceptions to the
			// ThreadException handler instead of the default dialog.
			Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
			bool createdNew;
			// The mutex stays owned for the whole using block, so a second launch sees createdNew
			// false while this one runs.
			using (new Mutex(true, "VelnoLin", out createdNew))
			{
				if (!createdNew)
				{
					MessageBox.Show("二重起動できません。", "二重起動", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
					return;
				}
				Logger.LogInfo("起動しました。バージョン" + Application.ProductVersion + "　OSバージョン " + AppPaths.DataRoot + "。");
				Application.EnableVisualStyles();
				Application.SetCompatibleTextRenderingDefault(false);
				try
				{
					// Run blocks until the main form closes; the finally block logs the exit even
					// if Run throws.
					Application.Run(new frmMain());
				}
				finally
				{
					Logger.LogInfo("終了しました。");
				}
			}
		}
		private static void ShowFatalError(string description, Exception e)
		{
			// Non-Exception objects from OnUnhandledException arrive here as null and are neither
			// logged nor shown.
			if (e == null)
			{
				return;
			}
			Logger.LogException(description, e);
			if (MessageBox.Show(string.Concat(new string[]
			{
				"処理中に未知のエラーが発生し、強制的にアプリケーションを終了することになりました。大変申し訳ありませんが、プログラムを改修/修正することで対応が可能となります。プログラム作者に下記の情報を提供して解決の手助けとしていただけると助かります。「OK」ボタンを押すと詳しい情報のメモ帳ファイルを開きます。",
				Environment.NewLine,
				Environment.NewLine,
				e.Message,
				Environment.NewLine,
				Environment.NewLine,
				"-- details --",
				Environment.NewLine,
				Logger.BuildLogFilePath(),
				Environment.NewLine,
				Environment.NewLine,
				"注意：「OK」ボタンを押すと、アプリケーションは強制終了します。",
				Environment.NewLine,
				Environment.NewLine,
				"下記ファイルを開いてファイルの保存場所を開くか、 メモ帳をコピーしてご報告（メール等）ください。"
			}), "予期しないエラー", MessageBoxButtons.YesNo, MessageBoxIcon.Hand) == DialogResult.Yes)
			{
				try
				{
					// A failed launch is only logged, so the error path cannot throw again.
					Process.Start("notepad", AppPaths.LocalDataFolder);
				}
				catch (Exception ex)
				{
					Logger.LogException("notepadで詳細情報の表示に失敗しました。", ex);
				}
			}
		}
		[Serializable]
		private sealed class ExceptionHandlers
		{
			public static ThreadExceptionEventHandler ThreadExceptionHandler;
			public static UnhandledExceptionEventHandler UnhandledExceptionHandler;
			public static readonly Program.ExceptionHandlers Instance;
			static ExceptionHandlers()
			{
				Instance = new Program.ExceptionHandlers();
			}
			internal void OnThreadException(object sender, ThreadExceptionEventArgs e)
			{
				Program.ShowFatalError("UIスレッドで予期しない未知のエラーが発生", e.Exception);
				// The dialog tells the user the program ends, so it does.
				Application.Exit();
			}
			internal void OnUnhandledException(object sender, UnhandledExceptionEventArgs e)
			{
				Program.ShowFatalError("未知のエラーが発生", e.ExceptionObject as Exception);
			}
		}
	}
}
