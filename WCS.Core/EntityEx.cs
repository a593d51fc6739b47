/*
 * Holds the entity given at construction; only this class can reassign Entity.
 */
using System.Text.Json.Serialization;

namespace WCS.Core
{
    public class EntityEx<T>
    {
        public T Entity { get; private set; }

        public EntityEx(T ent)
        {
            Entity = ent;
        }
    }

}
