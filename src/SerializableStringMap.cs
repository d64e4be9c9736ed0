/*
 * Adds serialization support to a string-to-string Dictionary; the protected constructor lets the
 * serializer rebuild it.
 */
using System;
using System.Collections.Generic;
using System.Runtime.Serialization;

[Serializable]
public sealed class SerializableStringMap : Dictionary<string, string>
{
    protected SerializableStringMap(SerializationInfo info, StreamingContext context)
        : base(info, context)
    { }

    public SerializableStringMap() : base() { }
}
