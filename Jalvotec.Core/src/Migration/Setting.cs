/*
 * SQLite row that pairs a unique setting name with a JSON text value.
 */
using SQLite.Net.Attributes;

namespace Jalvotec.Core.Migration {
    public class Setting {
        [PrimaryKey]
        public string Name { get; set; }

        public string Json { get; set; }
    }
}
