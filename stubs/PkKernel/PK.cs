// Stand-in for the geometry kernel's PK_ C interface: session, entities, attributes, bodies,
// assemblies, instances, checks and facets. Calls return an error code (0 = no error) and
// hand their results back through out parameters, as the C interface does.
using System;
using System.Collections.Generic;
using System.Linq;

namespace PkKernel
{
    /// <summary>The kernel interface. One session per process.</summary>
    public static partial class PK
    {
        public const int NoErrors = 0;
        public const int ErrorNotRunning = 1;
        public const int ErrorBadTag = 2;
        public const int ErrorWrongClass = 3;
        public const int ErrorFileNotFound = 4;
        public const int ErrorCorruptFile = 5;
        public const int ErrorNewerVersion = 6;
        public const int ErrorBadArgument = 7;
        public const int ErrorAborted = 945;

        /// <summary>Transmit version this kernel writes by default and the newest it reads.</summary>
        public const int KernelVersion = 3300;

        private static readonly Dictionary<int, PkEntity> entities = new Dictionary<int, PkEntity>();
        private static int nextTag = 1;
        private static bool running;
        private static bool abortRequested;
        private static int lastError;
        private static string lastMessage = string.Empty;

        #region session

        /// <summary>
        /// This stub takes no options and simply restarts: a second call wipes every entity and
        /// resets tags to 1. The kernel's session start instead reads an options structure passed
        /// by the caller.
        /// </summary>
        public static int SESSION_start()
        {
            entities.Clear();
            nextTag = 1;
            abortRequested = false;
            running = true;
            return Ok();
        }

        public static int SESSION_stop()
        {
            if (!running)
            {
                return Fail(ErrorNotRunning, "session is not running");
            }

            entities.Clear();
            running = false;
            return Ok();
        }

        public static bool SESSION_is_running => running;

        /// <summary>Drops a pending abort and any entity no longer reachable from a body or assembly.</summary>
        public static int SESSION_tidy()
        {
            if (!running)
            {
                return Fail(ErrorNotRunning, "session is not running");
            }

            abortRequested = false;
            foreach (var tag in entities.Keys.ToList())
            {
                var e = entities[tag];
                if ((e is PkFace f && !entities.ContainsKey(f.Owner.Tag)) || (e is PkEdge g && !entities.ContainsKey(g.Owner.Tag)) ||
                    (e is PkInstance i && !entities.ContainsKey(i.Owner.Tag)))
                {
                    entities.Remove(tag);
                }
            }

            return Ok();
        }

        /// <summary>Asks the kernel to abandon its work: the next call fails with ErrorAborted.</summary>
        public static int SESSION_abort()
        {
            if (!running)
            {
                return Fail(ErrorNotRunning, "session is not running");
            }

            abortRequested = true;
            return Ok();
        }

        public static int SESSION_ask_parts(out int[] parts)
        {
            parts = entities.Values.Where(e => e.Class == PkClass.Body || e.Class == PkClass.Assembly).Select(e => e.Tag).ToArray();
            return Check();
        }

        /// <summary>Rough bytes held: points of faces and edges plus a fixed cost per entity.</summary>
        public static int SESSION_ask_memory_usage(out int bytes)
        {
            long total = 0;
            foreach (var e in entities.Values)
            {
                total += 64;
                if (e is PkFace f)
                {
                    total += 24 * (f.Outer.Count + f.Inner.Sum(l => l.Count));
                }
                else if (e is PkEdge)
                {
                    total += 48;
                }
            }

            bytes = (int)Math.Min(total, int.MaxValue);
            return Check();
        }

        public static int ERROR_ask_last(out int code, out string message)
        {
            code = lastError;
            message = lastMessage;
            return NoErrors;
        }

        #endregion

        #region entities and attributes

        public static int ENTITY_ask_class(int tag, out PkClass cls)
        {
            cls = PkClass.Null;
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors)
            {
                cls = e.Class;
            }

            return status;
        }

        /// <summary>Deletes a body, assembly, instance, face or edge (and what it owns).</summary>
        public static int ENTITY_delete(int tag)
        {
            int status = Find(tag, out PkEntity e);
            if (status != NoErrors)
            {
                return status;
            }

            switch (e)
            {
                case PkBody b:
                    b.Faces.ForEach(f => entities.Remove(f.Tag));
                    b.Edges.ForEach(g => entities.Remove(g.Tag));
                    break;
                case PkAssembly a:
                    a.Instances.ForEach(i => entities.Remove(i.Tag));
                    break;
                case PkInstance i:
                    i.Owner.Instances.Remove(i);
                    break;
                case PkFace f:
                    f.Owner.Faces.Remove(f);
                    break;
                case PkEdge g:
                    g.Owner.Edges.Remove(g);
                    break;
            }

            entities.Remove(tag);
            return Ok();
        }

        public static int ENTITY_ask_name(int tag, out string name)
        {
            name = string.Empty;
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors)
            {
                name = e.Name;
            }

            return status;
        }

        public static int ENTITY_set_name(int tag, string name)
        {
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors)
            {
                e.Name = name ?? string.Empty;
            }

            return status;
        }

        /// <summary>The entity's colour, or null when it has none.</summary>
        public static int ENTITY_ask_colour(int tag, out float[] rgb)
        {
            rgb = null;
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors && e.Colour != null)
            {
                rgb = (float[])e.Colour.Clone();
            }

            return status;
        }

        public static int ENTITY_set_colour(int tag, float r, float g, float b)
        {
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors)
            {
                e.Colour = new[] { r, g, b };
            }

            return status;
        }

        /// <summary>The identifier of a face, edge or instance: unique in its owner and kept in transmit files.</summary>
        public static int ENTITY_ask_identifier(int tag, out int identifier)
        {
            identifier = 0;
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors)
            {
                identifier = e.Identifier;
            }

            return status;
        }

        /// <summary>
        /// In this stub, integer and text attributes are kept in two plain maps keyed by name, and
        /// any name can be set with no prior registration. The kernel instead stores attributes as
        /// instances of attribute definitions that must exist before they are used.
        /// </summary>
        public static int ATTRIB_ask_int(int tag, string name, out int value, out bool found)
        {
            value = 0;
            found = false;
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors)
            {
                found = e.IntAttributes.TryGetValue(name, out value);
            }

            return status;
        }

        public static int ATTRIB_set_int(int tag, string name, int value)
        {
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors)
            {
                e.IntAttributes[name] = value;
            }

            return status;
        }

        public static int ATTRIB_ask_string(int tag, string name, out string value)
        {
            value = null;
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors)
            {
                e.TextAttributes.TryGetValue(name, out value);
            }

            return status;
        }

        /// <summary>Removes a named attribute (integer or text) from an entity.</summary>
        public static int ATTRIB_delete(int tag, string name)
        {
            int status = Find(tag, out PkEntity e);
            if (status == NoErrors)
            {
                e.IntAttributes.Remove(name);
                e.TextAttributes.Remove(name);
            }

            return status;
        }

        #endregion

        #region internals

        private static int Ok()
        {
            lastError = NoErrors;
            lastMessage = string.Empty;
            return NoErrors;
        }

        private static int Fail(int code, string message)
        {
            lastError = code;
            lastMessage = message;
            return code;
        }

        /// <summary>Fails when the session is down or an abort is pending (the abort is then used up).</summary>
        private static int Check()
        {
            if (!running)
            {
                return Fail(ErrorNotRunning, "session is not running");
            }

            if (abortRequested)
            {
                abortRequested = false;
                return Fail(ErrorAborted, "operation aborted");
            }

            return Ok();
        }

        private static int Find<T>(int tag, out T entity) where T : PkEntity
        {
            entity = null;
            int status = Check();
            if (status != NoErrors)
            {
                return status;
            }

            if (!entities.TryGetValue(tag, out PkEntity e))
            {
                return Fail(ErrorBadTag, "no entity with tag " + tag);
            }

            entity = e as T;
            return entity == null ? Fail(ErrorWrongClass, "entity " + tag + " is a " + e.Class) : NoErrors;
        }

        private static T Register<T>(T entity, PkClass cls) where T : PkEntity
        {
            entity.Tag = nextTag++;
            entity.Class = cls;
            entities[entity.Tag] = entity;
            return entity;
        }

        #endregion
    }
}
