// Stand-in for the host's part of Windows Installer: opens a session on the msi.dll stand-in, sets the
// properties given as PROPERTY=VALUE, calls the [CustomAction] method of CustomActions named by the first
// argument and prints its ActionResult. A Failure, an exception or an unknown action exits non-zero.
using DorveTo.Installer.Actions;
using Microsoft.Deployment.WindowsInstaller;
using System;
using System.Linq;
using System.Reflection;

namespace Host
{
	public static class Program
	{
		public static int Main(string[] args)
		{
			var action = args.Length > 0 ? typeof(CustomActions).GetMethod(args[0], BindingFlags.Public | BindingFlags.Static) : null;
			if (action == null || !action.IsDefined(typeof(CustomActionAttribute), false))
			{
				Console.Error.WriteLine("usage: Host.exe ACTION [PROPERTY=VALUE ...], ACTION being a [CustomAction] of CustomActions");
				return 2;
			}

			using (var session = Installer.OpenPackage("", false))
			{
				foreach (var nameValue in args.Skip(1).Select(argument => argument.Split(new[] { '=' }, 2)))
				{
					session[nameValue[0]] = nameValue.Length > 1 ? nameValue[1] : "";
				}
				try
				{
					var result = (ActionResult)action.Invoke(null, new object[] { session });
					Console.WriteLine("Result: " + result);
					return result == ActionResult.Failure ? 1 : 0;
				}
				catch (TargetInvocationException ex)
				{
					Console.WriteLine("Exception: " + ex.InnerException);
					return 1;
				}
			}
		}
	}
}
