// Stand-in for the ASP.NET SignalR 2 server, whose package can't be restored here. No SignalR wire
// protocol: a hub is found by its class name, a call such as Clients.Caller.reply(1, "x") queues
// {method, args} for the connections it names, and HubHandler (registered under signalr/ in Web.config)
// lets a client connect, invoke a hub method, poll its queued messages and disconnect over plain HTTP.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Dynamic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Microsoft.AspNet.SignalR.Hubs;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR.Hubs
{
    public class HubCallerContext
    {
        public string ConnectionId { get; }
        public HubCallerContext(string connectionId) { ConnectionId = connectionId; }
    }

    public class HubMessage
    {
        public string Method;
        public object[] Args;
    }

    /// <summary>Calls on it queue a message for each connection that its selector names.</summary>
    public class ClientProxy : DynamicObject
    {
        private readonly Func<IEnumerable<string>> connections;
        public ClientProxy(Func<IEnumerable<string>> connections) { this.connections = connections; }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            foreach (string id in connections())
                if (Hub.Queues.TryGetValue(id, out ConcurrentQueue<HubMessage> queue))
                    queue.Enqueue(new HubMessage { Method = binder.Name, Args = args });
            result = Task.CompletedTask;
            return true;
        }
    }

    public class HubConnectionContext
    {
        private readonly string caller;
        public HubConnectionContext(string caller) { this.caller = caller; }
        public dynamic Caller => new ClientProxy(() => new[] { caller });
        public dynamic All => new ClientProxy(() => Hub.Queues.Keys.ToList());
        public dynamic Client(string connectionId) => new ClientProxy(() => new[] { connectionId });
    }

    /// <summary>No call of the hubs sends to a group, so joining one has nothing to record.</summary>
    public class GroupManager
    {
        public Task Add(string connectionId, string groupName) => Task.CompletedTask;
    }

    /// <summary>
    /// signalr/connect?hub=Name → the new connection id; signalr/invoke?hub=Name&amp;id=…&amp;method=M with a
    /// JSON array of arguments as body; signalr/poll?id=… → the queued messages as JSON;
    /// signalr/disconnect?hub=Name&amp;id=….
    /// </summary>
    public class HubHandler : IHttpHandler
    {
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            string verb = context.Request.Path.TrimEnd('/').Split('/').Last();
            string id = context.Request["id"];
            object answer;
            try
            {
                switch (verb)
                {
                    case "connect":
                        answer = Hub.Connect(context.Request["hub"]);
                        break;
                    case "invoke":
                        string body = new System.IO.StreamReader(context.Request.InputStream).ReadToEnd();
                        answer = Hub.Invoke(context.Request["hub"], id, context.Request["method"], string.IsNullOrWhiteSpace(body) ? new JArray() : JArray.Parse(body));
                        break;
                    case "poll":
                        answer = Hub.Poll(id);
                        break;
                    case "disconnect":
                        Hub.Disconnect(context.Request["hub"], id);
                        answer = id;
                        break;
                    default:
                        context.Response.StatusCode = 404;
                        answer = "unknown call: " + verb;
                        break;
                }
            }
            catch (Exception e)
            {
                context.Response.StatusCode = 500;
                answer = (e.InnerException ?? e).Message;
            }
            context.Response.ContentType = "application/json";
            context.Response.Write(JsonConvert.SerializeObject(answer));
        }
    }
}

namespace Microsoft.AspNet.SignalR
{
    public abstract class Hub
    {
        internal static readonly ConcurrentDictionary<string, ConcurrentQueue<HubMessage>> Queues = new ConcurrentDictionary<string, ConcurrentQueue<HubMessage>>();

        public HubCallerContext Context { get; set; }
        public HubConnectionContext Clients { get; set; }
        public GroupManager Groups { get; } = new GroupManager();

        public virtual Task OnConnected() => Task.CompletedTask;

        public virtual Task OnDisconnected(bool stopCalled) => Task.CompletedTask;

        /// <summary>A new connection to the hub: OnConnected runs; the answer is its connection id.</summary>
        public static string Connect(string hubName)
        {
            string id = Guid.NewGuid().ToString();
            Queues[id] = new ConcurrentQueue<HubMessage>();
            Create(hubName, id).OnConnected().Wait();
            return id;
        }

        /// <summary>The messages queued for the connection since the last poll.</summary>
        public static List<HubMessage> Poll(string connectionId)
        {
            List<HubMessage> messages = new List<HubMessage>();
            if (Queues.TryGetValue(connectionId ?? "", out ConcurrentQueue<HubMessage> queue))
                while (queue.TryDequeue(out HubMessage m))
                    messages.Add(m);
            return messages;
        }

        public static void Disconnect(string hubName, string connectionId)
        {
            Create(hubName, connectionId).OnDisconnected(true).Wait();
            Queues.TryRemove(connectionId, out ConcurrentQueue<HubMessage> _);
        }

        /// <summary>A new instance of the hub class of that name, for one call of that connection.</summary>
        public static Hub Create(string hubName, string connectionId)
        {
            Type type = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => { try { return a.GetTypes(); } catch { return new Type[0]; } })
                .FirstOrDefault(t => t.Name == hubName && typeof(Hub).IsAssignableFrom(t) && !t.IsAbstract);
            if (type == null)
                throw new ArgumentException("No hub named " + hubName);
            Hub hub = (Hub)Activator.CreateInstance(type);
            hub.Context = new HubCallerContext(connectionId);
            hub.Clients = new HubConnectionContext(connectionId);
            return hub;
        }

        /// <summary>Calls the hub's public method with the JSON arguments converted to its parameter types.</summary>
        public static object Invoke(string hubName, string connectionId, string method, JArray args)
        {
            if (!Queues.ContainsKey(connectionId ?? ""))
                throw new ArgumentException("Not connected: " + connectionId);
            Hub hub = Create(hubName, connectionId);
            var info = hub.GetType().GetMethods().FirstOrDefault(m => m.Name == method && m.GetParameters().Length == args.Count);
            if (info == null)
                throw new ArgumentException("No method " + method + " with " + args.Count + " arguments");
            object[] values = info.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
            return info.Invoke(hub, values);
        }
    }
}
