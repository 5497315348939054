using System;
using System.Collections.Generic;

namespace ESRI.ArcGIS.Client.FeatureService
{
    /// <summary>
    /// Represents a relationship between two tables.
    /// </summary>
    public sealed class Relationship
    {
        /// <summary>
        ///  Gets the id of the relationship.
        /// </summary>
        public int Id { get; private set; }

        /// <summary>
        /// Gets the name of the relationship.
        /// </summary>
        public string Name { get; private set; }

        /// <summary>
        /// Gets the id of the related table.
        /// </summary>
        public int RelatedTableId { get; private set; }

        /// <summary>
        ///  Gets the role of origin object in the relationship.
        /// </summary>
        public Role Role { get; private set; }

        /// <summary>
        ///  Gets the cardinality of the relationship.
        /// </summary>
        public Cardinality Cardinality { get; private set; }

        /// <summary>
        ///  Gets the field on the origin object used to join the tables.
        /// </summary>
        public string KeyField { get; private set; }

        /// <summary>
        ///  Gets a value indicating whether this relationship is a parent-child relationship.
        /// </summary>
        public bool IsComposite { get; private set; }

        /// <summary>
        /// Gets the field on the relationship table used to join to the related tables.
        /// </summary>
        /// <remarks>
        /// Only present for relationships based on a relationship table.
        /// </remarks>
        public string KeyFieldInRelationshipTable { get; private set; }
    
        /// <summary>
        ///  Gets the id of the relationship table if present.
        /// </summary>
        public int RelationshipTableId { get; private set; }

        /// <summary>
        /// Initializes a Relationship from a dictionary.
        /// </summary>
        /// <param name="dictionary">The dictionary.</param>
        /// <returns></returns>
        internal static Relationship FromDictionary(IDictionary<string, object> dictionary)
        {
            // A key that is missing leaves its property at the default: 0 for ids, null for
            // strings, false for IsComposite, and the first enum value for Role and Cardinality.
            Relationship relationship = new Relationship();
            if (dictionary.ContainsKey("id"))
            {
                // Convert.ToInt32 accepts the numeric types a JSON parser produces, such as long
                // or double.
                relationship.Id = Convert.ToInt32(dictionary["id"]);
            }
            if (dictionary.ContainsKey("name"))
            {
                // A value that is present but not a string gives null, with no exception.
                relationship.Name = dictionary["name"] as string;
            }
            if (dictionary.ContainsKey("relatedTableId"))
            {
                relationship.RelatedTableId = Convert.ToInt32(dictionary["relatedTableId"]);
            }
            if (dictionary.ContainsKey("role"))
            {
                string roleString = dictionary["role"] as string;
                if (!string.IsNullOrEmpty(roleString))
                {
                    // The server prefix is stripped before parsing, so "esriRelRoleOrigin" becomes
                    // "Origin"; the match ignores case.
                    roleString = roleString.Replace("esriRelRole", string.Empty);
                    // A name that matches no Role member makes Enum.Parse throw.
                    relationship.Role = (Role)Enum.Parse(typeof(Role), roleString, true);
                }
            }
            if (dictionary.ContainsKey("cardinality"))
            {
                string cardinalityString = dictionary["cardinality"] as string;
                if (!string.IsNullOrEmpty(cardinalityString))
                {
                    // "esriRelCardinalityOneToMany" becomes "OneToMany" before it is parsed; an
                    // unknown name makes Enum.Parse throw.
                    cardinalityString = cardinalityString.Replace("esriRelCardinality", string.Empty);
                    relationship.Cardinality = (Cardinality)Enum.Parse(typeof(Cardinality), cardinalityString, true);
                }
            }
            if (dictionary.ContainsKey("keyField"))
            {
                relationship.KeyField = dictionary["keyField"] as string;
            }
            // The value must already be a boolean; a string such as "true" is ignored and
            // IsComposite stays false.
            if (dictionary.ContainsKey("isComposite") && dictionary["isComposite"] is bool)
            {
                relationship.IsComposite = (bool)dictionary["isComposite"];
            }
            if (dictionary.ContainsKey("keyFieldInRelationshipTable"))
            {
                relationship.KeyFieldInRelationshipTable = dictionary["keyFieldInRelationshipTable"] as string;
            }
            if (dictionary.ContainsKey("relationshipTableId"))
            {
                // The relationship table id and key field are present only for relationships based
                // on a relationship table; otherwise they stay 0 and null.
                relationship.RelationshipTableId = Convert.ToInt32(dictionary["relationshipTableId"]);
            }
            return relationship;
        }
    }
}
