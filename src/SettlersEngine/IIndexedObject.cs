/*
 * Exposes a readable and writable Int32 Index on an object.
 */
using System;

namespace SettlersEngine
{
    public interface IIndexedObject
    {
        Int32 Index { get; set; }
    }
}
