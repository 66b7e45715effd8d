// Stand-in for Unity's Addressables ResourceManagement types: AsyncOperationHandle<T>, AsyncOperationStatus,
// IResourceLocation and SceneInstance (not Unity's code). Operations finish when they are made; a Completed
// handler added to a finished operation runs at once; yielding a handle in a coroutine waits until it is done.
using System;
using System.Collections;
using UnityEngine.SceneManagement;

namespace UnityEngine.ResourceManagement.AsyncOperations
{
    public enum AsyncOperationStatus
    {
        None = 0,
        Succeeded = 1,
        Failed = 2,
    }

    /// <summary>The shared state behind the handles of one operation.</summary>
    internal sealed class AsyncOp
    {
        internal object Result;
        internal AsyncOperationStatus Status;
        internal Exception Error;
        internal bool Released;
        internal Action Completed;
        // Runs when the operation is released (Addressables drops its reference to the asset).
        internal Action OnRelease;

        internal bool IsDone => Status != AsyncOperationStatus.None;

        internal void Finish(object result, Exception error)
        {
            Result = result;
            Error = error;
            Status = error == null ? AsyncOperationStatus.Succeeded : AsyncOperationStatus.Failed;
            Action handlers = Completed;
            Completed = null;
            handlers?.Invoke();
        }
    }

    public struct AsyncOperationHandle<TObject> : IEnumerator, IEquatable<AsyncOperationHandle<TObject>>
    {
        internal readonly AsyncOp m_Op;

        internal AsyncOperationHandle(AsyncOp op)
        {
            m_Op = op;
        }

        public TObject Result => m_Op != null && m_Op.Result is TObject r ? r : default(TObject);

        public AsyncOperationStatus Status => m_Op == null ? AsyncOperationStatus.None : m_Op.Status;

        public bool IsDone => m_Op != null && m_Op.IsDone;

        public float PercentComplete => IsDone ? 1f : 0f;

        public Exception OperationException => m_Op?.Error;

        /// <summary>Runs when the operation finishes, or at once if it already has.</summary>
        public event Action<AsyncOperationHandle<TObject>> Completed
        {
            add
            {
                if (m_Op == null || value == null)
                {
                    return;
                }
                AsyncOperationHandle<TObject> self = this;
                if (m_Op.IsDone)
                {
                    value(self);
                }
                else
                {
                    m_Op.Completed += () => value(self);
                }
            }
            remove
            {
            }
        }

        /// <summary>False for a default handle and after the handle is released.</summary>
        public bool IsValid()
        {
            return m_Op != null && !m_Op.Released;
        }

        object IEnumerator.Current => null;

        bool IEnumerator.MoveNext()
        {
            return m_Op != null && !m_Op.IsDone;
        }

        void IEnumerator.Reset()
        {
        }

        public bool Equals(AsyncOperationHandle<TObject> other)
        {
            return ReferenceEquals(m_Op, other.m_Op);
        }

        public override bool Equals(object obj)
        {
            return obj is AsyncOperationHandle<TObject> h && Equals(h);
        }

        public override int GetHashCode()
        {
            return m_Op == null ? 0 : m_Op.GetHashCode();
        }
    }
}

namespace UnityEngine.ResourceManagement.ResourceLocations
{
    public interface IResourceLocation
    {
        string InternalId { get; }
        string PrimaryKey { get; }
        Type ResourceType { get; }
    }
}

namespace UnityEngine.ResourceManagement.ResourceProviders
{
    public struct SceneInstance
    {
        internal LoadSceneMode m_Mode;

        internal SceneInstance(Scene scene, LoadSceneMode mode)
        {
            Scene = scene;
            m_Mode = mode;
        }

        public Scene Scene { get; }

        /// <summary>Loads the scene if it waited for activation; the returned operation is already done.</summary>
        public AsyncOperation ActivateAsync()
        {
            SceneManager.Activate(Scene, m_Mode);
            var op = new AsyncOperation();
            op.Complete();
            return op;
        }
    }
}
