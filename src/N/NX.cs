/*
 * Groups an SQL string, a dictionary of named values and an exception together.
 */
using System;
using System.Collections.Generic;
namespace N
{
    public class NX
    {
        public string Sql { get; set; }

        public Dictionary<string, object> Data { get; set; }

        public Exception Error { get; set; }
    }
}
