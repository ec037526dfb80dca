namespace Krill
{
    /// <summary>Holds one value for the length of an operation, read back through <see cref="GetItem"/>.</summary>
    internal sealed class Box2<T>
    {
        private readonly T _item;

        public Box2(T item)
        {
            _item = item;
        }

        public T GetItem() => _item;
    }
}
