using System;

namespace QuavaRix
{
    /// <summary>
    /// Kind of a JSON value.
    /// </summary>
    public enum JsonKind { Null, Bool, Number, String, Array, Object }
}
