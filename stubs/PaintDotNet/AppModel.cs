/*
 * Stands in for Paint.NET's shell service. This host has no browser, so LaunchUrl writes out the
 * address it is asked to open.
 */
using System;
using System.Windows.Forms;

namespace PaintDotNet.AppModel;

public interface IShellService
{
    void LaunchUrl(IWin32Window owner, string url);
}

internal sealed class ConsoleShellService : IShellService, IServiceProvider
{
    public void LaunchUrl(IWin32Window owner, string url) => Console.WriteLine("Open " + url);

    public object GetService(Type serviceType) => serviceType == typeof(IShellService) ? this : null;
}
