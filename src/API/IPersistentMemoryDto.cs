namespace API
{
    /// <summary>
    /// Marks a data object that PersistentMemoryRepository can save and load.
    /// </summary>
    public interface IPersistentMemoryDto
    {
    }
}
