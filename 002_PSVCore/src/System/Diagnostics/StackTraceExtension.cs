using System.Collections.Generic;
using System.Reflection;

namespace System.Diagnostics
{
    public static class StackTraceExtension
    {
        /// <summary>
        /// The frames of the trace whose method is not declared by one of filterTypes (or, with
        /// includeSubclasses, by a class derived from one of them).
        /// </summary>
        public static StackFrame[] GetFrames(this StackTrace trace, Type[] filterTypes, bool includeSubclasses)
        {
            List<StackFrame> frames = new List<StackFrame>();
            foreach (StackFrame frame in trace.GetFrames() ?? new StackFrame[0])
            {
                MethodBase method = frame.GetMethod();
                Type type = method == null ? null : method.DeclaringType;
                bool skip = false;
                if (type != null && filterTypes != null)
                {
                    foreach (Type filterType in filterTypes)
                    {
                        if (type == filterType || (includeSubclasses && filterType.IsAssignableFrom(type)))
                        {
                            skip = true;
                            break;
                        }
                    }
                }
                if (!skip)
                    frames.Add(frame);
            }
            return frames.ToArray();
        }

        /// <summary>
        /// The frame's method as "Type.Method(ParamType name, ...)", with " in file:line" when the
        /// frame has its file.
        /// </summary>
        public static string GetMethodDescription(this StackFrame frame)
        {
            MethodBase method = frame.GetMethod();
            if (method == null)
                return "(unknown method)";
            List<string> ps = new List<string>();
            foreach (ParameterInfo p in method.GetParameters())
                ps.Add(p.ParameterType.Name + " " + p.Name);
            string s = (method.DeclaringType == null ? "" : method.DeclaringType.FullName + ".") + method.Name + "(" + string.Join(", ", ps) + ")";
            if (frame.GetFileName() != null)
                s += " in " + frame.GetFileName() + ":" + frame.GetFileLineNumber();
            return s;
        }
    }
}
