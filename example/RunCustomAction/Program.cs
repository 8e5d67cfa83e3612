using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Microsoft.Deployment.WindowsInstaller;

namespace RunCustomAction
{
    /// <summary>
    /// Does the installer's part in running a custom action: a new AppDomain configured by the
    /// library's CustomAction.config, a session with the given properties, the action called by name.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// File name of the custom-action library, found beside this program.
        /// </summary>
        public const string LibraryName = "Sytaria.EIOBoard.CustomAction";

        /// <summary>
        /// Runs the named action in its own AppDomain and prints the result and the properties it set.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length == 0)
            {
                Console.Error.WriteLine("Usage: RunCustomAction <ActionName> [NAME=VALUE ...]");
                return 2;
            }

            string baseDir = AppDomain.CurrentDomain.BaseDirectory;
            AppDomainSetup setup = new AppDomainSetup
            {
                ApplicationBase = baseDir,
                ConfigurationFile = Path.Combine(baseDir, "CustomAction.config")
            };
            AppDomain domain = AppDomain.CreateDomain(args[0], null, setup);
            try
            {
                ActionRunner runner = (ActionRunner)domain.CreateInstanceAndUnwrap(typeof(ActionRunner).Assembly.FullName, typeof(ActionRunner).FullName);
                foreach (string line in runner.Run(args[0], args.Skip(1).ToArray()))
                {
                    Console.WriteLine(line);
                }
            }
            finally
            {
                AppDomain.Unload(domain);
            }

            return 0;
        }

        /// <summary>
        /// A session whose property table holds the properties given as NAME=VALUE.
        /// </summary>
        public static Session NewSession(string[] properties)
        {
            return new Session(properties.ToDictionary(p => p.Split('=')[0], p => p.Substring(p.IndexOf('=') + 1)));
        }

        /// <summary>
        /// Calls the library's public static [CustomAction] method of that name with the session.
        /// An exception thrown by the action is logged and fails it, as under the installer.
        /// </summary>
        public static ActionResult Invoke(Session session, string actionName)
        {
            MethodInfo method = Assembly.Load(LibraryName).GetTypes()
                .SelectMany(t => t.GetMethods(BindingFlags.Public | BindingFlags.Static))
                .FirstOrDefault(m => m.Name == actionName && m.IsDefined(typeof(CustomActionAttribute), false));
            if (method == null)
            {
                throw new ArgumentException("No custom action named " + actionName);
            }

            object[] arguments = method.GetParameters().Select(p => p.Position == 0 ? session : Type.Missing).ToArray();
            try
            {
                object returned = method.Invoke(null, arguments);
                if (returned is ActionResult)
                {
                    return (ActionResult)returned;
                }

                session.Log(actionName + " returned " + (returned is IEnumerable<string> ? string.Join(";", (IEnumerable<string>)returned) : returned));
                return ActionResult.Success;
            }
            catch (TargetInvocationException ex)
            {
                session.Log("Exception thrown by custom action " + actionName + ": " + ex.InnerException);
                return ActionResult.Failure;
            }
        }
    }

    /// <summary>
    /// The part that runs inside the custom action's AppDomain.
    /// </summary>
    public class ActionRunner : MarshalByRefObject
    {
        /// <summary>
        /// Runs the action with properties given as NAME=VALUE; answers the result line and a
        /// NAME=VALUE line for each property the action set.
        /// </summary>
        public string[] Run(string actionName, string[] properties)
        {
            Session session = Program.NewSession(properties);
            ActionResult result = Program.Invoke(session, actionName);
            return new[] { "ActionResult=" + result }.Concat(session.PropertiesSet.Select(name => name + "=" + session[name])).ToArray();
        }
    }
}
