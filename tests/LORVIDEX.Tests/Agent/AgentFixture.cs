using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;

namespace LORVIDEX.Tests.Agent
{
    /// <summary>A temp folder laid out as the agent finds it off Windows (XDG_DATA_HOME): its data root and one app LocalState.</summary>
    public sealed class AgentHome : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("lorvidex-agent-").FullName;
        public string Xdg => Path.Combine(Root, "xdg");
        public string DataRoot => Path.Combine(Xdg, "DradeZa", "agent");
        public string LocalState => Path.Combine(Xdg, "Packages", "FensaRia.DradeZa_test", "LocalState");
        public string WatchFolder => Path.Combine(Root, "watch");
        public string Log => Read(Path.Combine(DataRoot, "agent.log")) ?? "";

        public AgentHome()
        {
            Directory.CreateDirectory(DataRoot);
            Directory.CreateDirectory(App("agent-pairing"));
            Directory.CreateDirectory(WatchFolder);
        }

        /// <summary>A path under the app's LocalState\unified-imaging.</summary>
        public string App(params string[] parts) => Path.Combine(LocalState, "unified-imaging", Path.Combine(parts));

        /// <summary>agent-settings.json with every URL on 127.0.0.1 (a dead port when no cloud is given) and no update feed.</summary>
        public void WriteSettings(string cloudUrl = null, int dicomPort = 0)
        {
            cloudUrl ??= "http://127.0.0.1:9";
            var settings = new JsonObject
            {
                ["Auth0Domain"] = cloudUrl, ["ApiUrl"] = cloudUrl + "/", ["TelemetryUrl"] = cloudUrl + "/v2/track",
                ["UpdateFeedUrl"] = "", ["WatchFolderPath"] = WatchFolder, ["PairingPollSeconds"] = 1,
                ["DicomListenerEnabled"] = dicomPort > 0, ["DicomListenerPort"] = dicomPort,
            };
            File.WriteAllText(Path.Combine(DataRoot, "agent-settings.json"), settings.ToJsonString());
        }

        /// <summary>A file the app writes into unified-imaging\agent-pairing for the agent.</summary>
        public void HandOff(string fileName, string json) => File.WriteAllText(App("agent-pairing", fileName), json);

        public Child StartAgent() => Child.Start(Env, Path.Combine(AppContext.BaseDirectory, "LORVIDEX.Agent.dll"));

        public Task<(int Code, string Out)> RunAgentAsync(params string[] args) =>
            Child.RunAsync(Env, "dotnet", new[] { Path.Combine(AppContext.BaseDirectory, "LORVIDEX.Agent.dll") }.Concat(args).ToArray());

        IDictionary<string, string> Env => new Dictionary<string, string> { ["XDG_DATA_HOME"] = Xdg };

        /// <summary>The file's text, or null while it is missing or locked; read beside the agent's writes.</summary>
        public static string Read(string path)
        {
            try
            {
                using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                return new StreamReader(stream).ReadToEnd();
            }
            catch (IOException) { return null; }
        }

        public void Dispose()
        {
            try { Directory.Delete(Root, true); } catch (IOException) { }
        }
    }

    /// <summary>A child process (the agent or the cloud stand-in), killed with its tree on dispose.</summary>
    public sealed class Child : IDisposable
    {
        readonly Process mProcess;
        readonly StringBuilder mOutput = new StringBuilder();

        Child(Process process) => mProcess = process;

        public string Output { get { lock (mOutput) return mOutput.ToString(); } }
        public bool HasExited => mProcess.HasExited;

        public static Child Start(IDictionary<string, string> env, params string[] dotnetArgs)
        {
            var child = new Child(new Process { StartInfo = Info(env, "dotnet", dotnetArgs) });
            DataReceivedEventHandler keep = (_, e) => { if (e.Data != null) lock (child.mOutput) child.mOutput.AppendLine(e.Data); };
            child.mProcess.OutputDataReceived += keep;
            child.mProcess.ErrorDataReceived += keep;
            child.mProcess.Start();
            child.mProcess.BeginOutputReadLine();
            child.mProcess.BeginErrorReadLine();
            return child;
        }

        /// <summary>Runs a program to its end (at most 30 s): exit code and stdout + stderr.</summary>
        public static async Task<(int Code, string Out)> RunAsync(IDictionary<string, string> env, string file, params string[] args)
        {
            using var process = Process.Start(Info(env, file, args));
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            var stdout = process.StandardOutput.ReadToEndAsync(timeout.Token);
            var stderr = process.StandardError.ReadToEndAsync(timeout.Token);
            try { await process.WaitForExitAsync(timeout.Token); }
            catch (OperationCanceledException) { process.Kill(true); throw new TimeoutException(file + " did not exit"); }
            return (process.ExitCode, await stdout + await stderr);
        }

        static ProcessStartInfo Info(IDictionary<string, string> env, string file, string[] args)
        {
            var info = new ProcessStartInfo(file == "dotnet" ? Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet" : file)
            {
                UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            foreach (var arg in args) info.ArgumentList.Add(arg);
            foreach (var pair in env ?? new Dictionary<string, string>()) info.Environment[pair.Key] = pair.Value;
            return info;
        }

        public void Dispose()
        {
            try { if (!mProcess.HasExited) mProcess.Kill(true); mProcess.WaitForExit(5000); } catch (InvalidOperationException) { }
            mProcess.Dispose();
        }
    }

    /// <summary>The cloud stand-in (stubs/CloudApi) on a free 127.0.0.1 port, or on a given one.</summary>
    public sealed class Cloud : IDisposable
    {
        static readonly HttpClient Http = new HttpClient();
        readonly Child mChild;
        public readonly int Port;
        public string Url => "http://127.0.0.1:" + Port;

        Cloud(int port)
        {
            Port = port;
            mChild = Child.Start(null, Path.Combine(AppContext.BaseDirectory, "CloudApi.dll"), "--urls", Url);
        }

        public static async Task<Cloud> StartAsync(int port = 0)
        {
            var cloud = new Cloud(port > 0 ? port : Wait.FreePort());
            try { await Wait.Until(() => cloud.mChild.Output.Contains("listening") || cloud.mChild.HasExited, "the cloud stand-in to listen"); }
            catch { cloud.Dispose(); throw; }
            if (cloud.mChild.HasExited) { cloud.Dispose(); throw new InvalidOperationException("CloudApi exited: " + cloud.mChild.Output); }
            return cloud;
        }

        public async Task SeedAsync(string refreshToken)
        {
            using var response = await Http.PostAsync(Url + "/test/refresh-tokens",
                new StringContent(new JsonObject { ["refresh_token"] = refreshToken }.ToJsonString(), Encoding.UTF8, "application/json"));
            response.EnsureSuccessStatusCode();
        }

        public async Task<JsonNode> StateAsync() => JsonNode.Parse(await Http.GetStringAsync(Url + "/test/state"));

        public Task<byte[]> BlobAsync(string container, string name) => Http.GetByteArrayAsync($"{Url}/blob/{container}/{name}");

        public void Dispose() => mChild.Dispose();
    }

    public static class Wait
    {
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; }
            finally { listener.Stop(); }
        }

        public static Task Until(Func<bool> condition, string what, int seconds = 20) =>
            Until(() => Task.FromResult(condition()), what, seconds);

        public static async Task Until(Func<Task<bool>> condition, string what, int seconds = 20)
        {
            var deadline = DateTime.UtcNow.AddSeconds(seconds);
            while (!await condition())
            {
                if (DateTime.UtcNow > deadline) throw new TimeoutException("Waited " + seconds + " s for " + what);
                await Task.Delay(50);
            }
        }
    }

    /// <summary>
    /// The agent's classes are internal and the agent grants the tests no access, so the in-process tests
    /// reach them by name, with the arguments Program passes.
    /// </summary>
    public static class Internal
    {
        const BindingFlags All = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
        static readonly Assembly AgentAssembly = Assembly.Load("LORVIDEX.Agent");

        public static Type T(string name) => AgentAssembly.GetType("LORVIDEX.Agent." + name, true);

        public static object New(string type, params object[] args) =>
            Activator.CreateInstance(T(type), BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance, null, args, null);

        public static object With(object target, params (string Name, object Value)[] values)
        {
            foreach (var (name, value) in values) target.GetType().GetProperty(name, All).SetValue(target, value);
            return target;
        }

        public static object Get(object target, string name) => target.GetType().GetProperty(name, All).GetValue(target);

        /// <summary>Calls a method (static when the target is a type name); out values come back in <paramref name="args"/>.</summary>
        public static object Call(object target, string method, params object[] args)
        {
            var type = target as Type ?? (target is string name ? T(name) : target.GetType());
            var info = type.GetMethods(All).Single(m => m.Name == method && m.GetParameters().Length == args.Length);
            return info.Invoke(target is Type || target is string ? null : target, args);
        }

        public static async Task<object> Await(object task)
        {
            await (Task)task;
            return task.GetType().GetProperty("Result")?.GetValue(task);
        }

        public static Type ParameterType(string type, string method, int index) =>
            T(type).GetMethods(All).Single(m => m.Name == method).GetParameters()[index].ParameterType;

        /// <summary>A delegate of an agent type (e.g. a Func over an internal record) that runs <paramref name="body"/>.</summary>
        public static Delegate Fn(Type delegateType, Func<object[], object> body)
        {
            var invoke = delegateType.GetMethod("Invoke");
            var parameters = invoke.GetParameters().Select(p => Expression.Parameter(p.ParameterType)).ToArray();
            var call = Expression.Invoke(Expression.Constant(body),
                Expression.NewArrayInit(typeof(object), parameters.Select(p => Expression.Convert(p, typeof(object)))));
            return Expression.Lambda(delegateType, Expression.Convert(call, invoke.ReturnType), parameters).Compile();
        }

        internal static object Completed(Type returnType, object value) =>
            returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>) && !(value is Task)
                ? typeof(Task).GetMethod(nameof(Task.FromResult)).MakeGenericMethod(returnType.GetGenericArguments()[0]).Invoke(null, new[] { value })
                : value;
    }

    /// <summary>A fake of one of the agent's internal interfaces: every call goes to the handler (name, arguments); a plain result is wrapped in a Task when the method returns one.</summary>
    public class Fake : DispatchProxy
    {
        Func<string, object[], object> mHandler;

        public static object Of(string interfaceName, Func<string, object[], object> handler)
        {
            var fake = (Fake)Create(Internal.T(interfaceName), typeof(Fake));
            fake.mHandler = handler;
            return fake;
        }

        protected override object Invoke(MethodInfo method, object[] args) => Internal.Completed(method.ReturnType, mHandler(method.Name, args));
    }
}
