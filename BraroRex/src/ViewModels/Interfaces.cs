using System.ComponentModel;
using IPCServiceLibrary;

namespace BraroRex.ViewModels
{
    public enum NotifyEditEventType
    {
        StartEdit,
        EndEditOrReset
    }

    /// <summary>
    /// Told by a child view model when one of its edit modes starts or ends.
    /// </summary>
    public interface INotifyEdit
    {
        void NotifyEdit(NotifyEditEventType EventType);
    }

    /// <summary>
    /// Tracks the service calls a child view model has in flight.
    /// </summary>
    public interface IRunningTasks
    {
        void Add(BackgroundWorker Worker);
        void Remove(BackgroundWorker Worker);
    }

    /// <summary>
    /// Receives the result of each service call a child view model makes.
    /// </summary>
    public interface INotifyServiceResult
    {
        void NotifyServiceResult(ServiceResult Result);
    }
}
