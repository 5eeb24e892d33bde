// Stand-in for Unity's ResourceManagement package (UnityEngine.ResourceManagement): AsyncOperationHandle<T> (with its status) over an operation that the Addressables stand-in finishes on the engine stand-in's frame loop, and SceneInstance.
using System;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None,
        Succeeded,
        Failed
    }

    public struct AsyncOperationHandle<TObject>
    {
        internal sealed class Operation
        {
            public bool isDone;
            public TObject result;
            public event Action<AsyncOperationHandle<TObject>> completed;

            public void Finish(TObject result)
            {
                if (isDone) return;
                this.result = result;
                isDone = true;
                Action<AsyncOperationHandle<TObject>> handlers = completed;
                completed = null;
                handlers?.Invoke(new AsyncOperationHandle<TObject>(this));
            }

            public void AddCompleted(Action<AsyncOperationHandle<TObject>> handler)
            {
                if (isDone) handler(new AsyncOperationHandle<TObject>(this));
                else completed += handler;
            }
        }

        internal readonly Operation operation;

        internal AsyncOperationHandle(Operation operation)
        {
            this.operation = operation;
        }

        internal static AsyncOperationHandle<TObject> Done(TObject result)
        {
            var op = new Operation();
            op.Finish(result);
            return new AsyncOperationHandle<TObject>(op);
        }

        public bool IsDone => operation != null && operation.isDone;
        /// <summary>
        /// A default handle with no operation gives default here in this stub, unlike Addressables,
        /// which throws for an invalid handle when its Result is read.
        /// </summary>
        public TObject Result => operation != null ? operation.result : default;
        // A finished load that found nothing has failed.
        public AsyncOperationStatus Status => !IsDone ? AsyncOperationStatus.None
            : operation.result != null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;

        // A handler added once the operation is done is called at once.
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            // Adding a handler to a default handle is silently ignored in this stub, unlike
            // Addressables, which throws for an invalid handle.
            add => operation?.AddCompleted(value);
            remove
            {
                if (operation != null) operation.completed -= value;
            }
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        internal SceneInstance(Scene scene)
        {
            Scene = scene;
        }

        public Scene Scene { get; }
    }
}
