// Stand-in for the accounting package's engine, for local runs and tests.
// The engine classes, one per ProgId SDOEngine.26 to SDOEngine.40, their workspace collection and
// the exception every refusal raises. Callers bind late (dynamic), so every member they use is public.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;

namespace SdoStandIn
{
    /// <summary>What the engine refuses, with the message text the caller classifies.</summary>
    public class SdoException : Exception
    {
        public SdoException(string message) : base(message) { }
        public SdoException(string message, Exception inner) : base(message, inner) { }
    }

    /// <summary>The engine: its version and its workspaces. Made through one of the SdoEngineNN classes.</summary>
    public abstract class SdoEngine
    {
        protected SdoEngine(int version)
        {
            Version = version;
            Workspaces = new Workspaces(this);
        }

        public int Version { get; }
        public Workspaces Workspaces { get; }
    }

    /// <summary>The workspaces made on one engine, in the order added.</summary>
    public class Workspaces
    {
        private readonly SdoEngine _engine;
        private readonly List<Workspace> _items = new List<Workspace>();

        internal Workspaces(SdoEngine engine) { _engine = engine; }

        public int Count { get { lock (_items) return _items.Count; } }

        public Workspace Add(string name)
        {
            var workspace = new Workspace(name, _engine.Version);
            lock (_items) _items.Add(workspace);
            return workspace;
        }

        /// <summary>1-based.</summary>
        public Workspace Item(int index)
        {
            lock (_items)
            {
                if (index < 1 || index > _items.Count)
                    throw new SdoException($"Workspace {index} not found");
                return _items[index - 1];
            }
        }

        [System.Runtime.CompilerServices.IndexerName("Workspace")]
        public Workspace this[int index] => Item(index);
    }

    [ComVisible(true), ProgId("SDOEngine.26")] public class SdoEngine26 : SdoEngine { public SdoEngine26() : base(26) { } }
    [ComVisible(true), ProgId("SDOEngine.27")] public class SdoEngine27 : SdoEngine { public SdoEngine27() : base(27) { } }
    [ComVisible(true), ProgId("SDOEngine.28")] public class SdoEngine28 : SdoEngine { public SdoEngine28() : base(28) { } }
    [ComVisible(true), ProgId("SDOEngine.29")] public class SdoEngine29 : SdoEngine { public SdoEngine29() : base(29) { } }
    [ComVisible(true), ProgId("SDOEngine.30")] public class SdoEngine30 : SdoEngine { public SdoEngine30() : base(30) { } }
    [ComVisible(true), ProgId("SDOEngine.31")] public class SdoEngine31 : SdoEngine { public SdoEngine31() : base(31) { } }
    [ComVisible(true), ProgId("SDOEngine.32")] public class SdoEngine32 : SdoEngine { public SdoEngine32() : base(32) { } }
    [ComVisible(true), ProgId("SDOEngine.33")] public class SdoEngine33 : SdoEngine { public SdoEngine33() : base(33) { } }
    [ComVisible(true), ProgId("SDOEngine.34")] public class SdoEngine34 : SdoEngine { public SdoEngine34() : base(34) { } }
    [ComVisible(true), ProgId("SDOEngine.35")] public class SdoEngine35 : SdoEngine { public SdoEngine35() : base(35) { } }
    [ComVisible(true), ProgId("SDOEngine.36")] public class SdoEngine36 : SdoEngine { public SdoEngine36() : base(36) { } }
    [ComVisible(true), ProgId("SDOEngine.37")] public class SdoEngine37 : SdoEngine { public SdoEngine37() : base(37) { } }
    [ComVisible(true), ProgId("SDOEngine.38")] public class SdoEngine38 : SdoEngine { public SdoEngine38() : base(38) { } }
    [ComVisible(true), ProgId("SDOEngine.39")] public class SdoEngine39 : SdoEngine { public SdoEngine39() : base(39) { } }
    [ComVisible(true), ProgId("SDOEngine.40")] public class SdoEngine40 : SdoEngine { public SdoEngine40() : base(40) { } }
}
