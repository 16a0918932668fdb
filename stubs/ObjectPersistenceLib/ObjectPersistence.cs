// Stands in for the maker's ObjectPersistenceLib: keeps an object as <type name>.xml in the working folder.
using System.IO;
using System.Xml.Serialization;

namespace ObjectPersistenceLib
{
    public static class ObjectPersistence<T> where T : new()
    {
        public static T LoadFromXML()
        {
            string path = typeof(T).Name + ".xml";
            if (!File.Exists(path))
                return new T();
            using (FileStream stream = File.OpenRead(path))
                return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }
    }

    public static class ObjectPersistence
    {
        public static void SaveAsXML(this object obj)
        {
            using (FileStream stream = File.Create(obj.GetType().Name + ".xml"))
                new XmlSerializer(obj.GetType()).Serialize(stream, obj);
        }
    }
}
