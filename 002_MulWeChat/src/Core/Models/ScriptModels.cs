/*
 * Describes reply-script data as a nested JSON tree: ScriptData holds ScriptTypes, each type holds
 * categories, each category holds ScriptItems, and each item holds content entries.
 * Newtonsoft.Json maps every property through its camelCase JsonProperty name. The constructors
 * assign a new GUID id and empty lists; Json.NET calls these default constructors and then sets
 * only the properties present in the JSON, so an entry without "id" keeps its fresh GUID. Only
 * ScriptItem raises PropertyChanged, so it alone updates bound views when its properties change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using Newtonsoft.Json;

namespace MulWeChat.Core.Models
{
    /// <summary>
    /// 脚本内容项类
    /// </summary>
    public class ScriptContentItem
    {
        /// <summary>
        /// 内容类型
        /// </summary>
        [JsonProperty("type")]
        public string Type { get; set; }

        /// <summary>
        /// 内容文本
        /// </summary>
        [JsonProperty("content")]
        public string Content { get; set; }
    }

    /// <summary>
    /// 脚本项类
    /// </summary>
    public class ScriptItem : INotifyPropertyChanged
    {
        private string _id;
        private string _title;
        private string _displayName;
        private string _type;
        private List<ScriptContentItem> _contents;

        /// <summary>
        /// 脚本ID
        /// </summary>
        [JsonProperty("id")]
        public string Id
        {
            get => _id;
            set => SetProperty(ref _id, value);
        }

        /// <summary>
        /// 脚本标题
        /// </summary>
        [JsonProperty("title")]
        public string Title
        {
            get => _title;
            set => SetProperty(ref _title, value);
        }

        /// <summary>
        /// 显示名称
        /// </summary>
        [JsonProperty("displayName")]
        public string DisplayName
        {
            get => _displayName;
            set => SetProperty(ref _displayName, value);
        }

        /// <summary>
        /// 脚本类型
        /// </summary>
        [JsonProperty("type")]
        public string Type
        {
            get => _type;
            set => SetProperty(ref _type, value);
        }

        /// <summary>
        /// 脚本内容列表
        /// </summary>
        [JsonProperty("contents")]
        public List<ScriptContentItem> Contents
        {
            get => _contents;
            set => SetProperty(ref _contents, value);
        }

        /// <summary>
        /// Each new item gets its own GUID, so items created in code never share an id.
        /// </summary>
        public ScriptItem()
        {
            Id = Guid.NewGuid().ToString();
            Contents = new List<ScriptContentItem>();
        }

        public event PropertyChangedEventHandler PropertyChanged;

        /// <summary>
        /// CallerMemberName fills in the calling property's name when none is given.
        /// </summary>
        protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Equal values return false and raise nothing; example: setting Title to the same string
        /// twice raises PropertyChanged once. List properties compare by reference, so edits inside
        /// Contents raise no event.
        /// </summary>
        protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string propertyName = null)
        {
            if (Equals(field, value))
                return false;

            field = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }

    /// <summary>
    /// 脚本分类类
    /// </summary>
    public class ScriptCategory
    {
        /// <summary>
        /// 分类ID
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// 分类名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// 脚本项列表
        /// </summary>
        [JsonProperty("items")]
        public List<ScriptItem> Items { get; set; }

        public ScriptCategory()
        {
            // Like ScriptItem, a category gets its own GUID and an empty Items list until JSON
            // replaces them.
            Id = Guid.NewGuid().ToString();
            Items = new List<ScriptItem>();
        }
    }

    /// <summary>
    /// 脚本类型类
    /// </summary>
    public class ScriptType
    {
        /// <summary>
        /// 类型ID
        /// </summary>
        [JsonProperty("id")]
        public string Id { get; set; }

        /// <summary>
        /// 类型名称
        /// </summary>
        [JsonProperty("name")]
        public string Name { get; set; }

        /// <summary>
        /// 类型图标
        /// </summary>
        [JsonProperty("icon")]
        public string Icon { get; set; }

        /// <summary>
        /// 分类列表
        /// </summary>
        [JsonProperty("categories")]
        public List<ScriptCategory> Categories { get; set; }

        public ScriptType()
        {
            Id = Guid.NewGuid().ToString();
            Categories = new List<ScriptCategory>();
        }
    }

    /// <summary>
    /// 脚本数据类
    /// </summary>
    public class ScriptData
    {
        /// <summary>
        /// 脚本类型列表
        /// </summary>
        [JsonProperty("scriptTypes")]
        public List<ScriptType> ScriptTypes { get; set; }

        public ScriptData()
        {
            // An empty list, so a new ScriptData serializes with an empty scriptTypes array.
            ScriptTypes = new List<ScriptType>();
        }
    }
}
