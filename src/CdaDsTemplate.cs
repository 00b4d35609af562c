/*
 * Describes a template as XML: a CdaDsTemplate root holds Table elements, and each table holds
 * Field elements, with name and caption kept as attributes. Tables and fields live in private
 * ArrayLists. The Tables and Fields array properties are the only serialized view of those lists:
 * they copy out on read and replace the list contents on write. The Add methods append one item at
 * a time.
 */
using System;
using System.Collections;
using System.Xml;
using System.Xml.Serialization;

namespace MinoTia.DocumentManagement
{
    public class CdaDsTemplateField
    {
        [XmlAttribute("name")]
        public string name;


        [XmlAttribute("caption")]
        public string caption;

        public CdaDsTemplateField()
        {
        }

        public CdaDsTemplateField(string Name, string Caption)
        {
            name = Name;
            caption = Caption;
        }
    }

    public class CdaDsTemplateTable
    {
        [XmlAttribute("name")]
        public string name;

        [XmlAttribute("caption")]
        public string caption;

        /// <summary>
        /// Holds CdaDsTemplateField items, and only Fields and AddCdaDsTemplateField reach it.
        /// </summary>
        private ArrayList listCdaDsTemplateFields;

        public CdaDsTemplateTable()
        {
            listCdaDsTemplateFields = new ArrayList();
        }

        public CdaDsTemplateTable(string Name, string Caption)
        {
            name = Name;
            caption = Caption;
            listCdaDsTemplateFields = new ArrayList();
        }

        /// <summary>
        /// Returns the index the field got in the list, so the first field added gets 0.
        /// </summary>
        public int AddCdaDsTemplateField(CdaDsTemplateField field)
        {
            return listCdaDsTemplateFields.Add(field);
        }

        [XmlElement("Field")]
        public CdaDsTemplateField[] Fields
        {
            get
            {
                // Builds a new array on each read, so writing into the returned array does not
                // change the table's list, though the field objects themselves are shared.
                CdaDsTemplateField[] arrayReturn = new CdaDsTemplateField[listCdaDsTemplateFields.Count];
                listCdaDsTemplateFields.CopyTo(arrayReturn);
                return arrayReturn;
            }
            set
            {
                // A null value leaves the current fields in place, while an empty array clears
                // them.
                if (value == null)
                    return;
                listCdaDsTemplateFields.Clear();
                foreach (CdaDsTemplateField cdaField in value)
                    listCdaDsTemplateFields.Add(cdaField);
            }
        }
    }

    [XmlRoot("CdaDsTemplate")]
    public class CdaDsTemplate
    {
        private ArrayList listCdaDsTemplateTables;

        public CdaDsTemplate()
        {
            listCdaDsTemplateTables = new ArrayList();
        }

        public int AddCdaDsTemplateTable(CdaDsTemplateTable table)
        {
            return listCdaDsTemplateTables.Add(table);
        }

        [XmlElement("Table")]
        public CdaDsTemplateTable[] Tables
        {
            get
            {
                CdaDsTemplateTable[] arrayReturn = new CdaDsTemplateTable[listCdaDsTemplateTables.Count];
                listCdaDsTemplateTables.CopyTo(arrayReturn);
                return arrayReturn;
            }
            set
            {
                if (value == null)
                    return;
                listCdaDsTemplateTables.Clear();
                foreach (CdaDsTemplateTable cdaTable in value)
                    listCdaDsTemplateTables.Add(cdaTable);
            }
        }
    }
}
