// Stands in for the BralaNor SDK (BralaNor.Integration.Sdk), which can't be had: only the members that the plug-in calls,
// and the dispatch that the server would hand in.
using System.Collections.Generic;
using System.Xml;
using BralaNor.Forms.Integration;
using BralaNor.Transformer.Sdk;

namespace BralaNor.Integration.Sdk
{
    public enum ProcessResult
    {
        Successful,
        Failed,
        Error
    }

    public interface IPluginHost
    {
    }

    public interface IVariableBindings
    {
    }

    public interface IDispatch
    {
        IList<ISentFormData> Forms { get; }
    }

    public interface IPlugin2
    {
        void Initialize(IPluginHost pHost, XmlNode pInstanceData, ILogWriter pLog);
    }

    public interface IDispatchProcessor
    {
        ProcessResult Execute(IDispatch pData, IVariableBindings pEnvironment, ILogWriter pLog);

        ProcessResult Commit(ILogWriter pLog);

        void Rollback(ILogWriter pLog);
    }

    // Host side: a dispatch of submitted forms.
    public class Dispatch : IDispatch
    {
        public IList<ISentFormData> Forms { get; } = new List<ISentFormData>();
    }
}
