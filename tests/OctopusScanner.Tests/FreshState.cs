using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Runtime.Loader;

namespace OctopusScanner.Tests;

/// <summary>
/// Runs a static test body in a new load context holding its own copy of the program and the
/// tests, so the program's static state starts empty, as in a new run of the program.
/// </summary>
sealed class FreshState : AssemblyLoadContext
{
    protected override Assembly Load(AssemblyName name) =>
        name.Name is "OctopusScanner" or "OctopusScanner.Tests" ? LoadFromAssemblyPath(Path.Combine(AppContext.BaseDirectory, name.Name + ".dll")) : null;

    public static void Run(Action body)
    {
        MethodInfo method = body.Method;
        try
        {
            new FreshState().LoadFromAssemblyName(method.DeclaringType!.Assembly.GetName())
                .GetType(method.DeclaringType.FullName!)!
                .GetMethod(method.Name, BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic)!
                .Invoke(null, null);
        }
        catch (TargetInvocationException e)
        {
            ExceptionDispatchInfo.Throw(e.InnerException!);
        }
    }
}
