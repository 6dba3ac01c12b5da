/*
 * Shapes for the backend's key list: a status r, a loosely typed message m, and Key records in d.
 */
using System.Collections.Generic;

namespace backstage.Models.Keys
{
    public class Key
    {
        public int id { get; set; }
        public string name { get; set; }
        public int active { get; set; }
        public int del { get; set; }
    }

    public class ListKeysResponse
    {
        public int r { get; set; }
        public object m { get; set; }
        public List<Key> d { get; set; }
    }
}
