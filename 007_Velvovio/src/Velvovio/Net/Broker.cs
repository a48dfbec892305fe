/*
 * Maps action names to handler methods and runs them per request. The static constructor scans the
 * entry assembly for non-abstract Broker subclasses and registers each public, parameterless, void
 * method under its lowercased name. Invoke looks up a name, creates a fresh instance of the
 * registering type and hands it the request and response. It wraps the call in OnLoad and OnUnload
 * unless the method's ActionConfigAttribute turns them off.
 */
using System.Reflection;
using g;

namespace Velvovio.Net;

public class Broker
{
    /// <summary>
    /// Keyed by lowercase method name across all subclasses. When two classes have actions with the
    /// same name, the last one scanned wins.
    /// </summary>
    public static readonly Dictionary<string, MethodInfo> _methods;

    static Broker()
    {
        _methods = new Dictionary<string, MethodInfo>();

        string filepath = null;
        try
        {
            filepath = "<Default>";
            Assembly asm = Assembly.GetEntryAssembly();
            scan(asm);
        }
        catch (Exception exp)
        {
            // Exceptions that escape scan are logged, using the loader's first error when there is
            // one. Anything already registered stays in the table.
            Exception top = exp.GetBaseException();
            if (top is ReflectionTypeLoadException rex)
            {
                Exception inner = rex.LoaderExceptions.Length > 0 ? rex.LoaderExceptions[0] : rex;
                Logging.Logger.Warning($"Error(1732): <{filepath}> {inner.GetType()} {inner.Message}");
                Logging.Logger.Debug(rex.StackTrace);
            }
            else
            {
                Logging.Logger.Warning($"Error(1732): <{filepath}> {top.GetType()} {top.Message}");
                Logging.Logger.Debug(top.StackTrace);
            }
        }

        void scan(Assembly asm)
        {
            Type[] types;

            try
            {
                types = asm.GetTypes();
            }
            catch (ReflectionTypeLoadException rex)
            {
                // Types that did load still add their actions.
                Exception inner = rex.LoaderExceptions.Length > 0 ? rex.LoaderExceptions[0] : rex;
                Logging.Logger.Warning($"Error(1732): <{filepath}> {inner.GetType()} {inner.Message}");
                types = Array.FindAll(rex.Types, t => t != null);
            }
            catch
            {
                return;
            }

            foreach (Type type in types)
            {
                if (type.IsAbstract) continue;
                if (type.IsSubclassOf(typeof(Broker)) == false) continue;

                // GetMethods also returns inherited public methods. Their ReflectedType is this
                // subclass, so Invoke creates an instance of the subclass.
                MethodInfo[] mis = type.GetMethods();
                foreach (MethodInfo mi in mis)
                {
                    if (mi.ReturnType != typeof(void)) continue;
                    if (mi.GetParameters().Length != 0) continue;

                    string name = mi.Name.ToLower();
                    _methods[name] = mi;
                    string text = "Found Action: " + filepath + " " + name;
                    Logging.Logger.Information(text);
                }
            }
        }
    }
    internal protected virtual void OnLoad()
    {
    }
    internal protected virtual void OnUnload()
    {
    }

    /// <summary>
    /// 來自瀏覽器的【請求】
    /// </summary>
    public BrokerRequest Request { get; private set; }
    /// <summary>
    /// 給瀏覽器的【回應】
    /// </summary>
    public BrokerResponse Response { get; private set; }

    internal void init(BrokerRequest request, BrokerResponse response)
    {
        Request = request;
        Response = response;
    }
    internal static bool Invoke(string method, BrokerRequest request, BrokerResponse response)
    {
        // Lowercasing makes the lookup case-insensitive: "GetUser" and "getuser" reach the same
        // method.
        string method1 = method.ToLower();
        if (_methods.ContainsKey(method1))
        {
            MethodInfo mi = _methods[method1];
            // A new instance is created per call, so the type needs a public parameterless
            // constructor and no state carries over between requests.
            Broker ctr = Activator.CreateInstance(mi.ReflectedType) as Broker;
            ctr.init(request, response);
            Jalmevik.ActionConfigAttribute cfg = mi.attr<Jalmevik.ActionConfigAttribute>(false);
            // Without the attribute, OnLoad and OnUnload run; NeedInit = false skips both.
            bool notelse = cfg == null || cfg.NeedInit;
            if (notelse)
            {
                ctr.OnLoad();
            }
            try
            {
                mi.Invoke(ctr, null);
            }
            finally
            {
                // OnUnload still runs when the action throws, and the exception then propagates to
                // the caller.
                if (notelse)
                {
                    ctr.OnUnload();
                }
            }
            return true;
        }
        else
        {
            Logging.Logger.Error("Action <" + method + "> not found");
            return false;
        }
    }
}
