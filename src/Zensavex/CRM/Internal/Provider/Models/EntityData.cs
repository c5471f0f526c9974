/*
 * Mutable data holder for an entity Guid, two strings and an optional integer option value.
 */
namespace Zensavex.CRM.Internal.Provider.Models
{
    using System;

    public class EntityData
    {
        public Guid EntityId { get; set; }
        public string EntityText { get; set; }
        public string EntityValue { get; set; }
        public int? OptionValue { get; set; }
    }
}
