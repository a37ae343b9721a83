// One table, "gadget", seen by two versions of a model: V2 gained properties.
using SQLite.models;

namespace SQLite.Tests.V1
{
    public class Gadget : BaseModel
    {
        public string Name { get; set; }
    }
}

namespace SQLite.Tests.V2
{
    public class Gadget : BaseModel
    {
        public string Name { get; set; }
        public int Weight { get; set; }
        public string Color { get; set; }
    }
}
