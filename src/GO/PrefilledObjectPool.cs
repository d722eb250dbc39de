/*
 * Keeps a bounded set of instances of one component type. At construction it adopts every matching
 * child already under the container, and later it instantiates the prefab only when no idle
 * instance is left. Idle instances sit inactive under the container in a FIFO queue, mirrored by a
 * set for O(1) membership tests; a second set records every instance the pool owns, and each
 * operation must update these collections together. Get hands out an activated instance, or null
 * once capacity is reached; Return and ReturnAllActiveObjects take instances back; Clear or
 * Dispose destroys them. After Dispose, Get, Return, ReturnAllActiveObjects, PrewarmPool and Clear
 * throw.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GO
{
    public class PrefilledObjectPool<T> : IDisposable where T : Component
    {

        private readonly T prefab;

        private readonly Transform container;

        /// <summary>
        /// Idle instances in the order they were returned; Get takes the oldest first.
        /// </summary>
        private readonly Queue<T> availableObjects;

        /// Быстрый HashSet для проверки доступности объекта за O(1) вместо O(n)
        private readonly HashSet<T> availableObjectSet;

        /// Быстрый HashSet для проверки принадлежности объекта пулу за O(1) вместо O(n)
        private readonly HashSet<T> allPoolObjects;

        private readonly int maxCapacity;
        private bool isDisposed;

        public int AvailableCount => availableObjects.Count;
        public int TotalCount => allPoolObjects.Count;
        public bool HasAvailable => availableObjects.Count > 0;

        public PrefilledObjectPool(T prefab, Transform container, int maxCapacity = 1000)
        {
            
            this.prefab = prefab ?? throw new ArgumentNullException(nameof(prefab));
            this.container = container ?? throw new ArgumentNullException(nameof(container));
            this.maxCapacity = maxCapacity;

            // Sized for twice the children found, capped by maxCapacity; for example, 5 children
            // with the default cap give 10.
            var initialCapacity = Mathf.Min(container.childCount * 2, maxCapacity);
            availableObjects = new Queue<T>(initialCapacity);
            availableObjectSet = new HashSet<T>(initialCapacity);
            allPoolObjects = new HashSet<T>(initialCapacity);

            InitializeFromExistingChildren();
        }

        /// Инициализация пула из существующих дочерних объектов в контейнере.
        private void InitializeFromExistingChildren()
        {
            for (var i = 0; i < container.childCount; i++)
            {
                var child = container.GetChild(i);
                var component = child.GetComponent<T>();

                // Every child carrying T is adopted, even past maxCapacity; children without T are
                // neither touched nor tracked.
                if (component != null)
                {
                    PrepareObjectForPool(component);
                    availableObjects.Enqueue(component);
                    availableObjectSet.Add(component);
                    allPoolObjects.Add(component);
                }
            }
        }

        private void PrepareObjectForPool(T component)
        {
            component.gameObject.SetActive(false);
            // With worldPositionStays false, an object reparented from elsewhere keeps its local
            // position, rotation and scale relative to the container.
            component.transform.SetParent(container, false);
        }

        public T Get()
        {
            ThrowIfDisposed();

            T item;

            if (availableObjects.Count > 0)
            {
            
                item = availableObjects.Dequeue();
                availableObjectSet.Remove(item);
            }
            else
            {
                // A null result here means the pool is full, and the caller has to handle it.
                item = CreateNewObject();
            }


            if (item != null)
            {
                item.gameObject.SetActive(true);
            }

            return item;
        }

        private T CreateNewObject()
        {
            // TotalCount includes handed-out instances, so the cap limits how many ever exist, not
            // how many are idle.
            if (allPoolObjects.Count >= maxCapacity)
            {
                Debug.LogWarning($"PrefilledObjectPool<{typeof(T).Name}> reached max capacity ({maxCapacity}).");
                return null;
            }

            // Instantiated under the container; Get then activates it, while PrewarmPool
            // deactivates it instead.
            var item = Object.Instantiate(prefab, container, false);
            allPoolObjects.Add(item);
            return item;
        }

        public bool Return(T component)
        {
            ThrowIfDisposed();

            // Null and objects this pool never owned are rejected without changes.
            if (component == null || !allPoolObjects.Contains(component))
            {
                return false;
            }

            // An already idle object is refused so that it cannot be queued twice and handed to
            // two callers.
            if (availableObjectSet.Contains(component))
            {
                return false;
            }

            PrepareObjectForPool(component);
            availableObjects.Enqueue(component);
            availableObjectSet.Add(component);

            return true;
        }

        public void ReturnAllActiveObjects()
        {
            ThrowIfDisposed();
            
            foreach (var poolObject in allPoolObjects)
            {
                // Owned but not in the idle set means handed out; entries equal to null are
                // skipped yet stay counted in TotalCount.
                if (poolObject != null && !availableObjectSet.Contains(poolObject))
                {
                    PrepareObjectForPool(poolObject);
                    availableObjects.Enqueue(poolObject);
                    availableObjectSet.Add(poolObject);
                }
            }
        }
        
        public void PrewarmPool(int count)
        {
            ThrowIfDisposed();

            // Clamped to the remaining room; for example, cap 1000 with 990 owned turns a request
            // for 50 into 10, and zero or negative counts create nothing.
            count = Mathf.Min(count, maxCapacity - allPoolObjects.Count);

            for (var i = 0; i < count; i++)
            {
                var item = CreateNewObject();
                if (item != null)
                {
                    PrepareObjectForPool(item);
                    availableObjects.Enqueue(item);
                    availableObjectSet.Add(item);
                }
            }
        }

        public void Clear()
        {
            ThrowIfDisposed();

            availableObjects.Clear();
            availableObjectSet.Clear();

            // Handed-out instances are destroyed too, not only idle ones.
            foreach (var poolObject in allPoolObjects)
            {
                if (poolObject != null)
                {
                    Object.Destroy(poolObject.gameObject);
                }
            }

            allPoolObjects.Clear();
        }

        private void ThrowIfDisposed()
        {
            if (isDisposed)
            {
                throw new ObjectDisposedException(nameof(PrefilledObjectPool<T>) + "<" + typeof(T).Name + ">");
            }
        }
        
        public void Dispose()
        {
            if (!isDisposed)
            {
                // Clear runs before the flag is set because Clear itself calls ThrowIfDisposed;
                // repeated Dispose calls do nothing.
                Clear();
                isDisposed = true;
            }
        }
    }
}
