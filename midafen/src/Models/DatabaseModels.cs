/*
 * Holds the app's data shapes. Classes marked [Table] are mapped by sqlite-net to local tables of
 * that name, one row per instance, and the attributes on their properties choose the key and the
 * columns left out. The other classes hold only properties. FeedbackFormModel adds behaviour by
 * seeding its lists in its constructor, and GroupedMenuListItem adds it through its observable
 * collection base.
 */
using System;
using System.Collections.Generic;
using SQLite;

namespace midafen.Models
{
    [Table("AccessKey")]
    public class AccessKey
    {
        /// <summary>
        /// AutoIncrement lets sqlite-net assign id on insert, so a new row is inserted with id left
        /// at 0 and carries the assigned value afterwards.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }

        public int toolkitid { get; set; }

        public string code { get; set; }
    }

    public class AlertObject
    {
        public int id { get; set; }
        public int projectid { get; set; }

        public string title { get; set; }
        public string description { get; set; }
        public string content { get; set; }
        public string status { get; set; }
        public string createdby { get; set; }
        public string createdon { get; set; }
        public string datesent { get; set; }
        public string tagids { get; set; }

        public string toolkits { get; set; }

        public bool priority { get; set; }
    }

    [Table("Alert")]
    public class Alert
    {
        /// <summary>
        /// There is no AutoIncrement, so the caller supplies id and it alone identifies the row;
        /// two alerts stored with the same id collide on the key.
        /// </summary>
        [PrimaryKey]
        public int id { get; set; }
        public int toolkitid { get; set; }

        public string title { get; set; }

        public string description { get; set; }

        public string html { get; set; }

        public string date { get; set; }

        /// <summary>
        /// An int is kept next to the string date, and nothing in this class keeps the two in step.
        /// </summary>
        public int intdate { get; set; }

        public int sortorder { get; set; }

        /// <summary>
        /// read and deleted are stored as int columns, not bool.
        /// </summary>
        public int read { get; set; }

        public int deleted { get; set; }
    }

    [Table("Disclaimer")]
    public class Disclaimer
    {
        [PrimaryKey]
        public int id { get; set; }

        public string title { get; set; }

        public string html { get; set; }

        public string date { get; set; }

        public int intdate { get; set; }

        /// <summary>
        /// accepted is stored as an int column, the same way Alert stores read and deleted.
        /// </summary>
        public int accepted { get; set; }

    }

    public class FeedbackFormModel
    {
        /// <summary>
        /// Both lists are created here, so a new instance never starts with null tags or fields.
        /// tags gets eleven fixed name/value pairs in a set order, and fields starts empty.
        /// </summary>
        public FeedbackFormModel()
        {
            fields = new List<field>();
            tags = new List<tag>();

            this.tags.Add(new tag { name = "APP_VERSION_NUMBER", value = "###APP_VERSION_NUMBER###" });
            this.tags.Add(new tag { name = "APP_BUILD_NUMBER", value = "###APP_BUILD_NUMBER###" });
            this.tags.Add(new tag { name = "DATE_INSTALLED", value = "###DATE_INSTALLED###" });
            this.tags.Add(new tag { name = "DEVICE_MODEL", value = "###DEVICE_MODEL###" });
            this.tags.Add(new tag { name = "DEVICE_PLATFORM", value = "###DEVICE_PLATFORM###" });
            this.tags.Add(new tag { name = "DEVICE_VERSION", value = "###DEVICE_VERSION###" });
            this.tags.Add(new tag { name = "DEVICE_VERSION_NUMBER", value = "###DEVICE_VERSION_NUMBER###" });
            this.tags.Add(new tag { name = "DOMAIN", value = "###DOMAIN###" });
            this.tags.Add(new tag { name = "APP_GA_CODE", value = "###APP_GA_CODE###" });

            this.tags.Add(new tag { name = "AZURE_STORAGE_ACCOUNT_NAME", value = "###AZURE_STORAGE_ACCOUNT_NAME###" });
            this.tags.Add(new tag { name = "AZURE_STORAGE_CONTAINER_NAME", value = "###AZURE_STORAGE_CONTAINER_NAME###" });

        }

        public string subject { get; set; }

        public List<tag> tags { get; set; }

        public List<field> fields { get; set; }
    }

    public class tag
    {
        public string name { get; set; }

        public string value { get; set; }
    }

    public class field
    {
        public string alias { get; set; }

        public string label { get; set; }

        public string value { get; set; }
    }

    /// <summary>
    /// Wraps a FeedbackFormModel as its single data property, so a serialized formdata nests the
    /// whole form one level down, under data.
    /// </summary>
    public class formdata
    {
        public FeedbackFormModel data { get; set; }
    }


    [Table("KeyValue")]
    public class KeyValue
    {
        /// <summary>
        /// The string key is the whole identity of a row: there is one row per key, and a second
        /// row with the same key collides.
        /// </summary>
        [PrimaryKey]
        public string key { get; set; }
        public string value { get; set; }
    }

    public class MenuListItem
    {
        public string CellAutomationId { get; set; }

        public string Name { get; set; }
        public string Section { get; set; }

        public int Id { get; set; }
        public int nodeid { get; set; }

        public string url { get; set; }

        public string type { get; set; }

        public string date { get; set; }
        public int count { get; set; }
        public int sortorder { get; set; }


    }

    /// <summary>
    /// An ObservableCollection of MenuListItem with a Title of its own, so a list bound to it sees
    /// items added and removed as it happens.
    /// </summary>
    public class GroupedMenuListItem : System.Collections.ObjectModel.ObservableCollection<MenuListItem>
    {
        public string Title { get; set; }
    }

    public class toolinfo
    {
        /// <summary>
        /// The constructor has no body, so every property starts at its type's default: null for
        /// strings, 0 for ints and false for bools.
        /// </summary>
        public toolinfo()
        {
        }

        public string title { get; set; }

        public int nodeid { get; set; }

        public string status { get; set; }

        public string filename { get; set; }

        public string message { get; set; }

        public int version { get; set; }

        public string size { get; set; }

        public bool showlog { get; set; }

        public bool showdownloadbutton { get; set; }

        public string lastmodified { get; set; }
    }

    [Table("Node")]
    public class Node
    {
        /// <summary>
        /// nodeid is supplied by the caller, not generated by the table.
        /// </summary>
        [PrimaryKey]
        public int nodeid { get; set; }

        public int toolkitid { get; set; }

        public int toolid { get; set; }

        public int parentid { get; set; }

        public string title { get; set; }
        public string alias { get; set; }
        public string icon { get; set; }
        public string type { get; set; }
        public int sortorder { get; set; }

        public string html { get; set; }
        public string path { get; set; }
        public string url { get; set; }
        public string searchkeywords { get; set; }
        public bool ignoresearch { get; set; }
        public string externalurl { get; set; }
        public string lastmodified { get; set; }

        /// <summary>
        /// [Ignore] keeps displayasmodal, templateid and nodes out of the Node table. These values
        /// are therefore lost when a Node is written and read back, and a read never rebuilds the
        /// nodes tree.
        /// </summary>
        [Ignore]
        public bool displayasmodal { get; set; }
        [Ignore]
        public string templateid { get; set; }

        [Ignore]
        public List<Node> nodes { get; set; }
    }

    [Table("Note")]
    public class Note
    {
        /// <summary>
        /// Unlike Node and Alert, Note lets sqlite-net generate its id on insert.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public int nodeid { get; set; }

        public string url { get; set; }
        public int toolkitid { get; set; }

        public string title { get; set; }

        public string key { get; set; }
        public string value { get; set; }

        public string date { get; set; }
    }

    public class NotificationItem
    {
        public int id { get; set; }
        public int nodeid { get; set; }
        public int toolkitid { get; set; }

        public String title { get; set; }

        public String message { get; set; }

        public String mainmessage { get; set; }
    }

    /// <summary>
    /// title and body appear both at the top level and inside the nested alert object, and nothing
    /// here copies one set into the other.
    /// </summary>
    public class iOSNotificationModel
    {
        public int id { get; set; }
        public string title { get; set; }
        public string body { get; set; }
        public string description { get; set; }

        public alert alert { get; set; }
    }

    /// <summary>
    /// This lowercase alert is a separate type from the Alert table class, because C# names that
    /// differ only in case name distinct types.
    /// </summary>
    public class alert
    {
        public string title { get; set; }
        public string body { get; set; }
    }

    public class DroidNotificationModel
    {
       
    }

    [Table("Pin")]
    public class Pin
    {
        /// <summary>
        /// Like Note, Pin gets its id generated on insert.
        /// </summary>
        [PrimaryKey, AutoIncrement]
        public int id { get; set; }
        public int nodeid { get; set; }
        public int toolkitid { get; set; }

        public string title { get; set; }

        public string url { get; set; }

        public string date { get; set; }


    }
}
