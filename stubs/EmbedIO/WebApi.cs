// Stand-in for EmbedIO 3's web API (namespaces EmbedIO.WebApi and EmbedIO.Routing): controllers with
// [Route(verb, "/a/{b}")] methods. A new controller per request; route parameters bind to method parameters
// by name, others get their default (null); Task<T>/T results are sent as JSON (application/json), Task
// results mean the handler wrote the response itself (an empty 200 if it wrote nothing).
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading.Tasks;
using EmbedIO.Routing;
using Newtonsoft.Json;

namespace EmbedIO.Routing
{
    [AttributeUsage(AttributeTargets.Method, AllowMultiple = true)]
    public sealed class RouteAttribute : Attribute
    {
        public RouteAttribute(HttpVerbs verb, string route)
        {
            Verb = verb;
            Route = route;
        }

        public HttpVerbs Verb { get; }
        public string Route { get; }
    }
}

namespace EmbedIO.WebApi
{
    public abstract class WebApiController
    {
        /// <summary>The exchange this controller instance was created for.</summary>
        public IHttpContext HttpContext { get; internal set; }
    }

    public class WebApiModule : IWebModule
    {
        private readonly List<Route> routes = new List<Route>();

        /// <summary>
        /// The constructor is internal in this stub, while EmbedIO's WebApiModule has a public
        /// constructor that takes the base route.
        /// </summary>
        internal WebApiModule(string baseRoute) => BaseRoute = baseRoute;

        public string BaseRoute { get; }

        public WebApiModule WithController<TController>() where TController : WebApiController, new()
        {
            foreach (var method in typeof(TController).GetMethods(BindingFlags.Public | BindingFlags.Instance))
                foreach (var attribute in method.GetCustomAttributes<RouteAttribute>())
                    routes.Add(new Route
                    {
                        Verb = attribute.Verb.ToString().ToUpperInvariant(),
                        Segments = Split(attribute.Route),
                        Method = method,
                        Create = () => new TController(),
                    });
            return this;
        }

        private static string[] Split(string path) => path.Split(new[] { '/' }, StringSplitOptions.RemoveEmptyEntries);

        async Task<bool> IWebModule.TryHandleAsync(IHttpContext context, string relativePath)
        {
            var segments = Split(relativePath);
            foreach (var route in routes)
            {
                if (route.Verb != context.Request.HttpMethod || route.Segments.Length != segments.Length) continue;
                var values = new Dictionary<string, string>();
                var match = true;
                for (int i = 0; i < segments.Length && match; i++)
                {
                    var pattern = route.Segments[i];
                    if (pattern.StartsWith("{") && pattern.EndsWith("}")) values[pattern.Substring(1, pattern.Length - 2)] = Uri.UnescapeDataString(segments[i]);
                    else match = pattern == segments[i];
                }
                if (!match) continue;
                await InvokeAsync(route, values, context).ConfigureAwait(false);
                return true;
            }
            return false;
        }

        private static async Task InvokeAsync(Route route, Dictionary<string, string> values, IHttpContext context)
        {
            object[] arguments;
            try
            {
                arguments = route.Method.GetParameters().Select(p =>
                    values.TryGetValue(p.Name, out var text)
                        ? (p.ParameterType == typeof(string) ? text : TypeDescriptor.GetConverter(p.ParameterType).ConvertFromInvariantString(text))
                        : (p.ParameterType.IsValueType ? Activator.CreateInstance(p.ParameterType) : null)).ToArray();
            }
            catch (Exception)
            {
                context.Response.StatusCode = 400;
                return;
            }
            var controller = route.Create();
            controller.HttpContext = context;
            object result;
            try
            {
                result = route.Method.Invoke(controller, arguments);
            }
            catch (TargetInvocationException e) when (e.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(e.InnerException).Throw();
                throw;
            }
            var returnType = route.Method.ReturnType;
            if (result is Task task)
            {
                await task.ConfigureAwait(false);
                if (!(returnType.IsGenericType && returnType.GetGenericTypeDefinition() == typeof(Task<>))) return;
                result = returnType.GetProperty("Result").GetValue(task);
            }
            else if (returnType == typeof(void)) return;
            // Results are serialized with Newtonsoft.Json here, while EmbedIO's default response
            // serializer uses the Swan JSON formatter, so property naming and formatting can
            // differ.
            await context.SendStringAsync(JsonConvert.SerializeObject(result), "application/json", Encoding.UTF8).ConfigureAwait(false);
        }

        private sealed class Route
        {
            public string Verb;
            public string[] Segments;
            public MethodInfo Method;
            public Func<WebApiController> Create;
        }
    }
}
