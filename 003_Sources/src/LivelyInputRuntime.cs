/*
 * Reads or changes the InputForward setting of the application installed next to Lively.exe, as a
 * command-line tool that reports through its output and exit code. Main checks the arguments,
 * loads the app's own gRPC client assemblies from that folder by reflection, and calls its
 * settings service over a per-user named pipe. A write is a compare-and-set: the current value
 * must equal the caller's expected value, and the result is read back afterwards. FindRpc picks
 * the RPC methods, and Fail reports errors.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;

internal static class LivelyInputRuntime
{
    private static int Main(string[] args)
    {
        // Accepts either "get <dir>" or "set <expected> <desired> <dir>"; any other argument count
        // fails with exit code 1.
        if (args.Length != 2 && args.Length != 4)
        {
            return Fail("参数无效。");
        }

        var read = args.Length == 2 && args[0] == "get";
        var write = args.Length == 4 && args[0] == "set";
        if (!read && !write) return Fail("参数无效。");

        // For example, "set 2 0 dir" passes, while "set 1 2 dir" fails because desired must be 0
        // or 1.
        int expected = -1, desired = -1;
        if (write &&
            (!int.TryParse(args[1], out expected) ||
             !int.TryParse(args[2], out desired) ||
             expected < 0 || expected > 2 || desired < 0 || desired > 1))
        {
            return Fail("输入模式无效。");
        }

        var directory = Path.GetFullPath(args[read ? 1 : 3]);
        if (!File.Exists(Path.Combine(directory, "Lively.exe"))) return Fail("Lively 安装目录无效。");
        // Dependencies of the assemblies loaded below are looked up in the install folder, so this
        // handler must be registered before those loads.
        AssemblyLoadContext.Default.Resolving += (context, name) =>
        {
            var candidate = Path.Combine(directory, name.Name + ".dll");
            return File.Exists(candidate) ? context.LoadFromAssemblyPath(candidate) : null;
        };

        try
        {
            var pipes = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(directory, "GrpcDotNetNamedPipes.dll"));
            var common = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(directory, "Lively.Grpc.Common.dll"));
            var protobuf = AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.Combine(directory, "Google.Protobuf.dll"));

            var channelType = pipes.GetType("GrpcDotNetNamedPipes.NamedPipeChannel", true);
            // Appending the user name makes the pipe name per user, and "." means the local
            // machine.
            var channel = Activator.CreateInstance(channelType, ".", "Grpc_LIVELY:DESKTOPWALLPAPERSYSTEM" + Environment.UserName);
            var clientType = common.GetType("Lively.Grpc.Common.Proto.Settings.SettingsService+SettingsServiceClient", true);
            // Single throws if no constructor, or more than one, takes just the channel; the catch
            // below reports that.
            var client = clientType.GetConstructors().Single(item =>
                item.GetParameters().Length == 1 && item.GetParameters()[0].ParameterType.IsInstanceOfType(channel)).Invoke(new[] { channel });
            var emptyType = protobuf.GetType("Google.Protobuf.WellKnownTypes.Empty", true);
            var get = FindRpc(clientType, "GetSettings", emptyType);
            var settings = get.Invoke(client, new[] { Activator.CreateInstance(emptyType), Activator.CreateInstance(get.GetParameters()[1].ParameterType) });
            var property = settings.GetType().GetProperty("InputForward")
                ?? throw new MissingMemberException("InputForward");
            // The enum value is compared as an int, so it matches the numeric modes given on the
            // command line.
            var current = Convert.ToInt32(property.GetValue(settings));
            if (read)
            {
                Console.WriteLine("mode=" + current);
                return 0;
            }
            // Exit code 2 means the setting changed since the caller read it, so the caller can
            // read again and retry.
            if (current != expected) return Fail("Lively 输入设置已变化，请重试。", 2);
            if (current != desired)
            {
                // When the current value already equals desired, nothing is sent and "ok" is still
                // printed.
                property.SetValue(settings, Enum.ToObject(property.PropertyType, desired));
                var save = FindRpc(clientType, "SetSettings", settings.GetType());
                save.Invoke(client, new[] { settings, Activator.CreateInstance(save.GetParameters()[1].ParameterType) });
                // The setting is read again so that a save the service ignored is reported as a
                // failure.
                var check = get.Invoke(client, new[] { Activator.CreateInstance(emptyType), Activator.CreateInstance(get.GetParameters()[1].ParameterType) });
                if (Convert.ToInt32(property.GetValue(check)) != desired)
                {
                    return Fail("Lively 未采用新的输入设置。");
                }
            }
            Console.WriteLine("ok");
            return 0;
        }
        catch (Exception exception)
        {
            // Calls made through reflection wrap exceptions in TargetInvocationException, so it is
            // unwrapped to report the real message.
            while (exception is TargetInvocationException && exception.InnerException != null)
            {
                exception = exception.InnerException;
            }
            return Fail("运行时切换失败：" + exception.Message);
        }
    }

    /// <summary>
    /// The exact name leaves out the Async variants, and requiring a CallOptions second parameter
    /// selects the one overload that takes a request and CallOptions.
    /// </summary>
    private static MethodInfo FindRpc(Type clientType, string name, Type requestType)
    {
        return clientType.GetMethods().Single(item =>
            item.Name == name &&
            item.GetParameters().Length == 2 &&
            item.GetParameters()[0].ParameterType == requestType &&
            item.GetParameters()[1].ParameterType.Name == "CallOptions");
    }

    /// <summary>
    /// Writes to stderr and returns the exit code, which is 1 unless the caller gives another.
    /// </summary>
    private static int Fail(string message, int code = 1)
    {
        Console.Error.WriteLine(message);
        return code;
    }
}
