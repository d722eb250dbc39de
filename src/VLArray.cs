using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;

/// <summary>
/// Fixed-capacity array. Count tracks the filled prefix and Capacity is the length of the backing
/// array.
/// </summary>
public class VLArray<T>
{
    private T[] _innerArray;
    private int _count;

    /// <summary>
    ///     Size of the array based on the valid variables count.
    /// </summary>
    public int Count => _count;

    /// <summary>
    ///     Limit of the array.
    /// </summary>
    public int Capacity => _innerArray.Length;


    /// <summary>
    ///     Constructor for the VLArray with a specified capacity
    /// </summary>
    /// <param name="cap">Count of elements the array need to have</param>
    public VLArray(int cap)
    {
        _innerArray = new T[cap];
        _count = 0;
    }

    /// <summary>
    ///     Constructor for the VLArray from the existing List
    /// </summary>
    /// <param name="list">List for the array.</param>
    public VLArray(List<T> list)
    {
        _innerArray = new T[list.Count];
        list.CopyTo(_innerArray);
        _count = list.Count;
    }

    /// <summary>
    ///     Constructor for the VLArray from the existing array.
    /// </summary>
    /// <param name="array">Array of elements</param>
    /// <param name="isEmpty"> flag to determine is the inner size equal to array size or 0.</param>
    public VLArray(T[] array, bool isEmpty = false)
    {
        // The given array is used directly without copying, so later changes through either
        // reference show up in both.
        _innerArray = array;
        _count = isEmpty ? 0 : array.Length;
    }

    /// <summary>
    ///     Fill current array with the list elements.
    /// </summary>
    /// <param name="list">List to take values from.</param>
    /// <returns>Is fill was successful.</returns>
    public bool FillFromList(List<T> list)
    {
        // The list is copied into the backing array, which keeps its capacity.
        if (_innerArray.Length < list.Count)
        {
            return false;
        }

        list.CopyTo(_innerArray);
        _count = list.Count;
        return true;
    }

    /// <summary>
    ///     Indexer for the range of values.
    /// </summary>
    /// <param name="range">Range to get elemetns from.</param>
    /// <returns>Slice of the elemenets from the inner array.</returns>
    /// <exception cref="Exception">Throw excetpion on invalid range.</exception>
    public Span<T> this[Range range]
    {
        get
        {
            if (range.Start.Value < 0 || range.Start.Value > _count ||
                range.End.Value < 0 || range.End.Value > _count)
            {
                throw new Exception("[VLArray]: Range Indexes out of array range.");
            }

            // This makes a copy of the slice, so writing to the returned span does not change the
            // inner array.
            return RuntimeHelpers.GetSubArray(_innerArray, range);
        }
    }

    /// <summary>
    ///     Indexer for the specific element.
    /// </summary>
    /// <param name="idx">Index for the element.</param>
    /// <returns>Element at the specific index.</returns>
    /// <exception cref="Exception">Throw exception on index is out of range.</exception>
    public T this[int idx]
    {
        get
        {
            // Only indices below Count can be read. A negative index passes this check and is left
            // to the array bounds check.
            if (idx < _count)
            {
                return _innerArray[idx];
            }

            throw new Exception("[VLArray]: Trying to access undefined index value.");
        }
        set
        {
            // The setter accepts any index below Capacity, not only the next free slot.
            if (idx < _innerArray.Length)
            {
                if (idx >= _count)
                    _count++;
                _innerArray[idx] = value;
            }
            else
            {
                throw new Exception("[VLArray]: Index out of range.");
            }
        }
    }

    /// <summary>
    ///     Converts All values of the array into the T[] array.
    /// </summary>
    /// <returns>Array that has size of the inner size.</returns>
    public T[] AsArrayCount() => RuntimeHelpers.GetSubArray(_innerArray, new Range(0, _count));

    /// <summary>
    ///     Converts Current array into the T[] array.
    /// </summary>
    /// <returns>Array that has size of the capacity.</returns>
    public T[] AsArrayCapacity() => _innerArray;

    /// <summary>
    ///   Get array to fill in the other arrays.
    /// </summary>
    /// <returns> Tuple of the arrays to get size and capacity.</returns>
    public (T[] value, int count, int cap) GetArrayData() => (_innerArray, _count, _innerArray.Length);

    /// <summary>
    ///     Converts Current array into the List.
    /// </summary>
    /// <returns>List that has size of the capacity.</returns>
    public List<T> ToList() => _innerArray.ToList();

    /// <summary>
    ///     Gets the max value from the collection.
    /// </summary>
    /// <returns>Max value of the collection.</returns>
    public T Max() => _innerArray.Take(_count).Max();

    /// <summary>
    ///     Get the Min value from the collection.
    /// </summary>
    /// <returns>Min value of the collection.</returns>
    public T Min() => _innerArray.Take(_count).Min();

    /// <summary>
    ///     Adds an element to the collection.
    /// </summary>
    /// <param name="val">Elemenet to add.</param>
    /// <returns>If the Add was successful.</returns>
    public bool Add(T val)
    {
        // When full, Add returns false and leaves the contents unchanged instead of growing the
        // array.
        if (_count + 1 > _innerArray.Length)
        {
            return false;
        }

        _innerArray[_count] = val;
        _count++;
        return true;
    }

    public void RemoveLast()
    {
        if (_count == 0)
            return;

        // The freed slot is reset to default so that the array does not keep the removed reference
        // alive.
        _innerArray[--_count] = default;
    }


    /// <summary>
    ///     Adds range of values to current collection.
    /// </summary>
    /// <param name="values">Values to add.</param>
    /// <returns>is Adding Succesful.</returns>
    public bool AddRange(T[] values)
    {
        // All values are added or none are. A range that does not fit changes nothing and returns
        // false.
        if (_count + values.Length > _innerArray.Length)
        {
            return false;
        }

        for (var i = 0; i < values.Length; i++)
        {
            _innerArray[_count + i] = values[i];
        }

        _count += values.Length;

        return true;
    }

    /// <summary>
    ///     resize inner collection to specific cap.
    /// </summary>
    /// <param name="cap">Cap to resize specific values.</param>
    public void Resize(int cap)
    {
        Array.Resize(ref _innerArray, cap);
        if (_count > cap)
            _count = cap;
    }

    /// <summary>
    ///     Clears the inner size.
    /// </summary>
    public void Clear() => _count = 0;

    /// <summary>
    ///     Clears the array and resizes it to specific cap.
    /// </summary>
    /// <param name="cap"></param>
    public void ClearAndResize(int cap)
    {
        _innerArray = new T[cap];
        _count = 0;
    }

    /// <summary>
    ///     Converts inner values to string.
    /// </summary>
    /// <returns>values to the string.</returns>
    public override string ToString()
    {
        var arraySb = new StringBuilder();
        arraySb.Append("VLArray: ");
        // The last element is appended separately to avoid a trailing comma, so [1,2,3] becomes
        // "VLArray: 1, 2, 3;".
        for (var i = 0; i < _count - 1; i++)
        {
            arraySb.Append(_innerArray[i]);
            arraySb.Append(", ");
        }

        if (_count > 0)
            arraySb.Append(_innerArray[_count - 1]);
        arraySb.Append(";");
        return arraySb.ToString();
    }
}
