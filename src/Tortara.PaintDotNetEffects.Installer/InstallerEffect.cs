/*
 * Acts as a Paint.NET effect whose rendering copies every source pixel to the destination
 * unchanged, while its main work is offering to run an Install.exe found beside the effect's
 * assembly. The static constructor loads translated strings and then shows the prompt once, when
 * the type is first used, and OnSetRenderInfo shows it again each time render settings are
 * applied.
 */
using PaintDotNet;
using PaintDotNet.Effects;
using System;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace Tortara.PaintDotNetEffects.Installer
{
	public class InstallerEffect: Effect
	{
		public InstallerEffect(): base("Installer", (Image)null)
		{ }
		static InstallerEffect()
		{
			// Must be assigned before RunInstaller, which reads its strings.
			translator=new Translator("Tortara.PaintDotNetEffects.Installer.Translations.xml");
			RunInstaller();
		}
		private static readonly Translator translator;
		protected override void OnSetRenderInfo(EffectConfigToken parameters, RenderArgs dstArgs, RenderArgs srcArgs)
		{
			base.OnSetRenderInfo(parameters, dstArgs, srcArgs);
			RunInstaller();
		}
		public unsafe override void Render(EffectConfigToken parameters, RenderArgs dstArgs, RenderArgs srcArgs, Rectangle[] rois, int startIndex, int length)
		{
			for(int i=startIndex; i<startIndex+length; ++i)
			{
				Rectangle rect=rois[i];
				for(int y=rect.Top; y<rect.Bottom; ++y)
				{
					if (IsCancelRequested) return;
					ColorBgra* src=srcArgs.Surface.GetPointAddressUnchecked(rect.Left, y);
					ColorBgra* dst=dstArgs.Surface.GetPointAddressUnchecked(rect.Left, y);
					// Counts down the row width, so a zero-width rectangle copies nothing.
					for(int n=rect.Width;n-->0;)
						*dst++=*src++;
				}
			}
		}
		private static void RunInstaller()
		{
			string installPath=Path.GetDirectoryName(typeof(InstallerEffect).Assembly.Location);
			installPath=Path.Combine(installPath, "Install.exe");
			IntPtr hWnd;
			// Polls once per second with no timeout until the host's main window exists, so the
			// message box has an owner.
			for(;;)
			{
				hWnd=Process.GetCurrentProcess().MainWindowHandle;
				if (hWnd!=IntPtr.Zero) break;
				Thread.Sleep(1000);
			}
			NativeWindow wnd=new NativeWindow();
			wnd.AssignHandle(hWnd);
			// If the file is missing, an OK-only notice is shown instead.
			if (File.Exists(installPath))
			{
				if (MessageBox.Show(wnd, translator.Get("CR"), translator.Get("title"), MessageBoxButtons.YesNo, MessageBoxIcon.Exclamation, MessageBoxDefaultButton.Button1)==DialogResult.Yes)
				{
					// The handle is released before launching; declining falls through to the
					// release below.
					wnd.ReleaseHandle();
					Process.Start(installPath);
					return;
				}
			}
			else
				MessageBox.Show(wnd, translator.Get("CNR"), translator.Get("title"), MessageBoxButtons.OK , MessageBoxIcon.Exclamation);
			wnd.ReleaseHandle();
		}
	}
}
