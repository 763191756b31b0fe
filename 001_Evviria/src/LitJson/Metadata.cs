/*
 * Holds the type information LitJson keeps for arrays and objects: whether a type is an array,
 * list or dictionary, its element type and, for objects, a map of property metadata by name. Both
 * are mutable structs whose ElementType falls back to JsonData while no type has been set.
 */
using System;
using System.Collections.Generic;

namespace LitJson
{
    internal struct ArrayMetadata
    {
        private Type element_type;

        private bool is_array;
        private bool is_list;

        public Type ElementType {
            get {
                if (element_type == null)
                    return typeof(JsonData);

                return element_type;
            }

            set { element_type = value; }
        }

        public bool IsArray {
            get { return is_array; }
            set { is_array = value; }
        }

        public bool IsList {
            get { return is_list; }
            set { is_list = value; }
        }
    }

    internal struct ObjectMetadata
    {
        private Type element_type;
        private bool is_dictionary;
        /// <summary>
        /// Null until assigned; unlike ElementType, the getter returns it as is, with no fallback.
        /// </summary>
        private IDictionary<string, PropertyMetadata> properties;

        public Type ElementType {
            get {
                if (element_type == null)
                    return typeof(JsonData);

                return element_type;
            }

            set { element_type = value; }
        }

        public bool IsDictionary {
            get { return is_dictionary; }
            set { is_dictionary = value; }
        }

        public IDictionary<string, PropertyMetadata> Properties {
            get { return properties; }
            set { properties = value; }
        }
    }
}
