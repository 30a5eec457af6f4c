/*
 * Reads the accessible context information of one Java Access Bridge node once, at construction.
 * Role, name, description, child count and screen rectangle are all answered from that snapshot.
 * Property names are matched case-insensitively; a missing text property gives null and a missing
 * count gives 0.
 */
using System;
using System.Drawing;
using WindowsAccessBridgeInterop;

namespace ZalsaNor.Finder.Java
{
    public class NodeProperties
    {
        private readonly AccessibleNode _node;
        private readonly PropertyList _properties;

        public NodeProperties(AccessibleNode node)
        {
            _node = node ?? throw new ArgumentNullException("node");
            _properties = _node.GetProperties(PropertyOptions.AccessibleContextInfo);
        }

        public string Role => GetAccessibleContextInfoProperty("Role");

        public string RoleEnUs => GetAccessibleContextInfoProperty("Role_en_US");

        public string Name => GetAccessibleContextInfoProperty("Name");

        public string Description => GetAccessibleContextInfoProperty("Description");

        /// <summary>
        /// Falls back to Description when Name is null, empty or only whitespace.
        /// </summary>
        public string NameOrDescription => !string.IsNullOrWhiteSpace(Name) ? Name : Description;

        public int ChildrenCount => GetAccessibleContextInfoPropertyInt("Children count");

        /// <summary>
        /// An unavailable rectangle becomes an empty one of zero size, which the finder treats as
        /// not found.
        /// </summary>
        public Rectangle Rect => _node.GetScreenRectangle() ?? new Rectangle();

        private string GetAccessibleContextInfoProperty(string propertyName)
        {
            if (propertyName == null)
            {
                throw new ArgumentNullException("propertyName");
            }

            // Both sides are lowercased, so "role" and "Role" find the same entry, and the first
            // match wins.
            return _properties.Find(property => property.Name.ToLower() == propertyName.ToLower())?.Value.ToString();
        }

        private int GetAccessibleContextInfoPropertyInt(string propertyName)
        {
            if (propertyName == null)
                throw new ArgumentNullException("propertyName");

            return (int)(_properties.Find(property => property.Name.ToLower() == propertyName.ToLower())?.Value ?? 0);
        }
    }
}
