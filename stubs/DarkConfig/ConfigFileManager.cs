// Stand-in for DarkConfig.ConfigFileManager: holds the sources, the documents they preloaded by
// name, and the callbacks that get a document again when its file is hotloaded.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace DarkConfig
{
    public class ConfigFileManager
    {
        readonly List<ConfigSource> m_sources = new List<ConfigSource>();
        readonly List<ConfigFileInfo> m_files = new List<ConfigFileInfo>();
        readonly Dictionary<string, ConfigSource> m_sourceOf = new Dictionary<string, ConfigSource>();
        readonly Dictionary<string, List<ReloadDelegate>> m_reloads = new Dictionary<string, List<ReloadDelegate>>();

        /// <summary>Gets the name of each file that a hotload brought in or changed.</summary>
        public Action<string> OnHotloadFile;

        /// <summary>Whether the sources that can hotload are watched for changed files.</summary>
        public bool IsHotloadingFiles { get; set; }

        public void AddSource(ConfigSource source)
        {
            m_sources.Add(source);
        }

        public int CountSources()
        {
            return m_sources.Count;
        }

        /// <summary>The names of the preloaded files that match glob: * stops at a slash, ** does not.</summary>
        public List<string> GetFilesByGlob(string glob)
        {
            var pattern = "^" + Regex.Escape(glob).Replace(@"\*\*", ".*").Replace(@"\*", "[^/]*").Replace(@"\?", "[^/]") + "$";
            var regex = new Regex(pattern);
            var result = new List<string>();
            foreach (var finfo in m_files)
                if (regex.IsMatch(finfo.Name)) result.Add(finfo.Name);
            return result;
        }

        /// <summary>Preloads every source that can load now, then takes their files and calls done.</summary>
        internal void Preload(Action done)
        {
            var ready = m_sources.FindAll(s => s.CanLoadNow());
            if (ready.Count < m_sources.Count)
                UnityEngine.Debug.LogWarning("DarkConfig: " + (m_sources.Count - ready.Count) + " config source(s) can't load now");
            m_files.Clear();
            m_sourceOf.Clear();
            int pending = ready.Count;
            if (pending == 0)
            {
                done();
                return;
            }
            foreach (var source in ready)
            {
                var s = source;
                s.Preload(() =>
                {
                    foreach (var finfo in s.GetFiles()) Add(finfo, s);
                    if (--pending == 0) done();
                });
            }
        }

        void Add(ConfigFileInfo finfo, ConfigSource source)
        {
            int i = m_files.FindIndex(f => f.Name == finfo.Name);
            if (i >= 0) m_files[i] = finfo;
            else m_files.Add(finfo);
            m_sourceOf[finfo.Name] = source;
        }

        internal DocNode LoadConfig(string name)
        {
            var finfo = m_files.Find(f => f.Name == name);
            return finfo == null ? null : finfo.Parsed;
        }

        internal void RegisterReload(string name, ReloadDelegate cb)
        {
            List<ReloadDelegate> list;
            if (!m_reloads.TryGetValue(name, out list))
                m_reloads[name] = list = new List<ReloadDelegate>();
            list.Add(cb);
        }

        /// <summary>
        /// Asks each source that can hotload for its new and changed files; hands each changed
        /// document to its reload callbacks, then names the file to OnHotloadFile.
        /// </summary>
        internal void CheckHotload()
        {
            if (!IsHotloadingFiles) return;
            foreach (var source in m_sources)
            {
                if (!source.CanHotload()) continue;
                var changed = new List<ConfigFileInfo>();
                foreach (var finfo in m_files)
                {
                    ConfigSource owner;
                    if (!m_sourceOf.TryGetValue(finfo.Name, out owner) || owner != source) continue;
                    var fresh = source.TryHotload(finfo);
                    if (fresh != null) changed.Add(fresh);
                }
                var files = source.GetFiles();
                if (files != null)
                    foreach (var finfo in files)
                        if (!m_sourceOf.ContainsKey(finfo.Name)) changed.Add(finfo);
                foreach (var finfo in changed)
                {
                    Add(finfo, source);
                    List<ReloadDelegate> list;
                    if (m_reloads.TryGetValue(finfo.Name, out list))
                        foreach (var cb in list.ToArray())
                            if (!cb(finfo.Parsed)) list.Remove(cb);
                    if (OnHotloadFile != null) OnHotloadFile(finfo.Name);
                }
            }
        }
    }
}
