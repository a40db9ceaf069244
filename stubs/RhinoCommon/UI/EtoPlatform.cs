// Stand-in for Rhino (RhinoCommon): the plain Eto platform Rhino supplies to its plug-ins; every handler is a proxy that keeps what is set and draws nothing.
// Its screens handler answers one plain display: 1920x1080 at 0,0, a 1920x1040 working area (40 px kept for a taskbar), scale 1.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;

namespace Rhino.UI
{
    public class EtoPlatform : Eto.Platform
    {
        // Answers modal dialogs (Dialog.ShowModal, CommonDialog.ShowDialog, MessageBox.Show). It receives the dialog widget
        // (a message box, which has none, passes its handler with its Text and Caption) and returns the result; unset, every modal dialog returns its default (cancel). Only a test's own call sets it.
        public static Func<object, Eto.Forms.DialogResult> DialogAnswer { get; set; }

        public override string ID => "RhinoStandIn";

        public override bool IsDesktop => true;

        public EtoPlatform()
        {
            var register = typeof(EtoPlatform).GetMethod(nameof(Register), BindingFlags.NonPublic | BindingFlags.Static);
            foreach (var type in HandlerTypes())
                register.MakeGenericMethod(type).Invoke(null, new object[] { this });
        }

        // Starts the platform and the Eto Application once per process.
        public static void Start()
        {
            if (Eto.Forms.Application.Instance != null)
                return;
            var platform = new EtoPlatform();
            Eto.Platform.Initialize(platform);
            new Eto.Forms.Application(platform);
        }

        static IEnumerable<Type> HandlerTypes()
        {
            var eto = typeof(Eto.Platform).Assembly;
            var named = eto.GetTypes().Where(t => t.IsInterface && (t.IsPublic || t.IsNestedPublic) && !t.IsGenericTypeDefinition && t.Name.EndsWith("Handler"));
            var attributed = eto.GetTypes().SelectMany(t => t.GetCustomAttributes(typeof(Eto.HandlerAttribute), false)).Select(a => ((Eto.HandlerAttribute)a).Type);
            return named.Concat(attributed).Where(t => t != null && t.IsInterface).Distinct();
        }

        static void Register<T>(Eto.Platform platform) where T : class
        {
            // The system clipboard is one per process: every Clipboard widget shares one handler.
            if (typeof(T) == typeof(Eto.Forms.Clipboard.IHandler))
            {
                var clipboard = EtoHandler.Create<T>();
                platform.Add<T>(() => clipboard);
                return;
            }
            // One primary screen, as Screen.Screens and Screen.PrimaryScreen. It is made when first asked for: a Screen
            // widget needs the started platform.
            if (typeof(T) == typeof(Eto.Forms.Screen.IScreensHandler))
            {
                var screens = new Lazy<T>(() =>
                {
                    var display = EtoHandler.Create<Eto.Forms.Screen.IHandler>();
                    var values = (EtoHandler)(object)display;
                    values.Keep("Bounds", new Eto.Drawing.RectangleF(0, 0, 1920, 1080));
                    values.Keep("WorkingArea", new Eto.Drawing.RectangleF(0, 0, 1920, 1040));
                    values.Keep("Scale", 1f);
                    values.Keep("RealScale", 1f);
                    var primary = new Eto.Forms.Screen(display);
                    var handler = EtoHandler.Create<T>();
                    values = (EtoHandler)(object)handler;
                    values.Keep("Screens", new[] { primary });
                    values.Keep("PrimaryScreen", primary);
                    return handler;
                });
                platform.Add<T>(() => screens.Value);
                return;
            }
            platform.Add<T>(() => EtoHandler.Create<T>());
        }
    }

    public class EtoHandler : DispatchProxy
    {
        readonly Dictionary<string, object> _values = new Dictionary<string, object>();

        public static T Create<T>() where T : class => DispatchProxy.Create<T, EtoHandler>();

        // A value the handler answers that has no setter.
        internal void Keep(string name, object value) => _values[name] = value;

        protected override object Invoke(MethodInfo method, object[] args)
        {
            string name = method.Name;
            args = args ?? new object[0];
            if (name.StartsWith("add_") || name.StartsWith("remove_"))
                return null;
            if (name.StartsWith("set_") && args.Length >= 1)
            {
                _values[Key(name.Substring(4), args.Take(args.Length - 1))] = args[args.Length - 1];
                return null;
            }
            if (name.StartsWith("get_"))
            {
                object stored;
                if (_values.TryGetValue(Key(name.Substring(4), args), out stored))
                    return stored;
                if (name == "get_FamilyName" && _values.TryGetValue("Family", out stored) && stored is Eto.Drawing.FontFamily family)
                    return family.Name;
                if (name == "get_Name" && _values.TryGetValue("FamilyName", out stored))
                    return stored;
                return Default(method.ReturnType, name.Substring(4));
            }
            if ((name == "Invoke" || name == "AsyncInvoke") && args.Length == 1 && args[0] is Action action)
            {
                action();
                return Default(method.ReturnType, name);
            }
            if (name == "ShowModal" || name == "ShowModalAsync" || name == "ShowDialog")
                return Answer(method.ReturnType);
            if (name == "Close" && method.DeclaringType == typeof(Eto.Forms.Window.IHandler))
                RaiseClose();
            if (name == "Create")
                Remember(method.GetParameters(), args);
            return Default(method.ReturnType, name);
        }

        // A window's close raises Closing, then, unless a handler cancels it, Closed.
        void RaiseClose()
        {
            if (!(_values.TryGetValue("Widget", out var widget) && widget is Eto.Forms.Window window))
                return;
            var callback = (Eto.Forms.Window.ICallback)((Eto.ICallbackSource)window).Callback;
            var args = new System.ComponentModel.CancelEventArgs();
            callback.OnClosing(window, args);
            if (!args.Cancel)
                callback.OnClosed(window, EventArgs.Empty);
        }

        static string Key(string name, IEnumerable<object> index)
        {
            var parts = index.ToList();
            return parts.Count == 0 ? name : name + "[" + string.Join(",", parts) + "]";
        }

        // Construction arguments (Create(size, style...), Create(width, height...)) are what the widget reads back.
        void Remember(ParameterInfo[] parameters, object[] args)
        {
            for (int i = 0; i < parameters.Length && i < args.Length; i++)
            {
                string p = parameters[i].Name;
                if (string.IsNullOrEmpty(p)) continue;
                _values[char.ToUpperInvariant(p[0]) + p.Substring(1)] = args[i];
            }
            if (_values.TryGetValue("Width", out var w) && _values.TryGetValue("Height", out var h) && w is int wi && h is int hi)
                _values["Size"] = new Eto.Drawing.Size(wi, hi);
        }

        object Answer(Type returnType)
        {
            _values.TryGetValue("Widget", out var widget);
            var answer = EtoPlatform.DialogAnswer;
            var result = answer != null ? answer(widget ?? this) : Eto.Forms.DialogResult.Cancel;
            if (widget != null && answer != null)
            {
                var prop = widget.GetType().GetProperty("Result");
                if (prop != null && prop.PropertyType == typeof(Eto.Forms.DialogResult) && prop.CanWrite)
                    prop.SetValue(widget, result);
            }
            if (returnType == typeof(Eto.Forms.DialogResult))
                return result;
            if (returnType == typeof(Task<Eto.Forms.DialogResult>))
                return Task.FromResult(result);
            if (returnType == typeof(Task))
                return Task.FromResult(0);
            return Default(returnType, null);
        }

        static object Default(Type type, string name)
        {
            if (type == typeof(void))
                return null;
            if (type == typeof(bool) && (name == "Enabled" || name == "Visible"))
                return true;
            if (type == typeof(string))
                return "";
            if (type == typeof(Task))
                return Task.FromResult(0);
            if (type.IsArray)
                return Array.CreateInstance(type.GetElementType(), 0);
            if (type.IsInterface && type.IsGenericType && typeof(IEnumerable).IsAssignableFrom(type) && type.GetGenericArguments().Length == 1)
                return Array.CreateInstance(type.GetGenericArguments()[0], 0);
            return type.IsValueType ? Activator.CreateInstance(type) : null;
        }
    }
}
