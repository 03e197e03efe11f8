// Stand-in for AutoCAD's .NET API (Autodesk.AutoCAD.Runtime), written for this project's
// plug-in and host example only: see README.md. It is not AutoCAD.
using System;

namespace Autodesk.AutoCAD.Runtime
{
    /// <summary>Called by the host when it loads and unloads a plug-in.</summary>
    public interface IExtensionApplication
    {
        void Initialize();
        void Terminate();
    }

    /// <summary>Marks a static method as a command typed at the host's prompt.</summary>
    [AttributeUsage(AttributeTargets.Method)]
    public sealed class CommandMethodAttribute : Attribute
    {
        public CommandMethodAttribute(string globalName) { GlobalName = globalName; }
        public string GlobalName { get; }
    }

    public enum ErrorStatus
    {
        NotApplicable
    }

    public class Exception : System.Exception
    {
        public Exception(ErrorStatus status) : base(status.ToString()) { }
    }

    /// <summary>Run-time class of an object: its class name and DXF name.</summary>
    public sealed class RXClass
    {
        public RXClass(string name, string dxfName) { Name = name; DxfName = dxfName; }
        public string Name { get; }
        public string DxfName { get; }
    }

    /// <summary>AutoCAD's status-bar progress meter; the stand-in has no status bar and shows nothing.</summary>
    public sealed class ProgressMeter
    {
        public void Start(string displayString) { }
        public void SetLimit(int max) { }
        public void MeterProgress() { }
        public void Stop() { }
    }
}
