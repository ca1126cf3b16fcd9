/*
 * Builds an in-memory tree of registry keys, each with a path, a set of values and child keys, and
 * can write, delete, check, clone or transform that tree. Keys are inserted from the top with Add,
 * which walks down by path, creates empty intermediate keys where needed and merges keys whose
 * paths are equal. Equality and hashing use only the path, so the child set finds and merges keys
 * by path whatever their values. Visiting and writing go depth-first from a key to its children.
 */
using Fennetia.Container.Core.ContainerVariables;
using Fennetia.Container.Core.Registry;
using Fennetia.Container.Core.Com.Visitors;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace Fennetia.Container.Core.Com
{
    class ComKey : IEquatable<ComKey>
    {
        /// <summary>
        /// Matches subkeys under the 32-bit view of the classes branch, case-insensitively; IsWow
        /// tests the key's subkey against it.
        /// </summary>
        static readonly Regex RegexForWow = new Regex(@"^Software\\Classes\\Wow6432Node", RegexOptions.IgnoreCase);

        private readonly Path _path;
        private readonly HashMap<ComKey> _children = new HashMap<ComKey>();
        /// <summary>
        /// Not readonly because Merge replaces it with the combined list.
        /// </summary>
        private IEnumerable<RegistryValue> _values;

        public ComKey(string path, IEnumerable<RegistryValue> values )
            : this( Path.Create(path), values )
        {
        }

        public ComKey(Path path, IEnumerable<RegistryValue> values)
        {
            _path = path;
            _values = values;
        }

        public Path Path 
        {
            get { return _path; }
        }
        
        /// <summary>
        /// PreVisit runs for this key before any descendant and PostVisit after all of them, so a
        /// visitor can open and close state per key around its subtree.
        /// </summary>
        public void Accept( IComKeyVisitor visitor )
        {
            visitor.PreVisit( _path, _values );

            foreach (var childKey in _children)
            {
                childKey.Accept( visitor );
            }

            visitor.PostVisit( _path, _values );
        }

        public bool CanAdd( ComKey other )
        {
            return other._path.IsChild( _path );
        }

        private List<ComKey> MatchingChildren( ComKey other )
        {
            return _children.Where(c => other._children.Contains(c)).ToList();
        }

        /// <summary>
        /// Throws when other is not below this key. Otherwise it merges on an equal path, stores
        /// other directly when it is one level down, or recurses through the child that lies on the
        /// way to it.
        /// </summary>
        public void Add( ComKey other )
        {
            if (!CanAdd(other))
            {
                throw new InvalidOperationException( string.Format( "{0} is not a child of {1}", other, this ) );
            }

            if (Equals(other))
            {
                Merge(other);
                return;
            }

            if (other._path.IsImmediateChild(_path))
            {
                AddAsChild(other);
                return;
            }

            AddToChild(other);
        }

        /// <summary>
        /// Writes this key's own values first, then each child recursively, passing the same
        /// expander and transform down.
        /// </summary>
        public void Write(IVariableExpander variableExpander, IPathTransform transform)
        {
            foreach (var value in _values)
            {
                WriteEntry( value.Value, value.ValueKind, value.Name).Write(transform, variableExpander);
            }

            foreach (var key in _children)
            {
                key.Write( variableExpander, transform );
            }
        }

        private RegistryWriteEntry WriteEntry( string value, RegistryValueKind valueKind, string valueName )
        {
            return new RegistryWriteEntry(value, valueKind, valueName, _path.FullPath );
        }

        /// <summary>
        /// Builds one entry for this key's own path with an empty value and name and deletes
        /// through it; the children are not visited here.
        /// </summary>
        public void Delete( IVariableExpander e, IPathTransform t )
        {
            WriteEntry( string.Empty, RegistryValueKind.String, string.Empty ).Delete( t, e );
        }

        /// <summary>
        /// Example: adding A\B\C\D to A\B with no child on the way creates an empty A\B\C, attaches
        /// it, then the recursive Add places D directly under it.
        /// </summary>
        private void AddToChild(ComKey other )
        {
            var child = _children.FirstOrDefault(c => other._path.IsChild(c._path));

            if (child == null)
            {
                child = CreateImmediateChild(other);
                AddAsChild(child);
            }

            child.Add(other);
        }

        private ComKey CreateImmediateChild( ComKey targetKey )
        {
            return new ComKey(targetKey._path.ImmediateChildOf(_path), Enumerable.Empty<RegistryValue>());
        }

        /// <summary>
        /// A child with the same path is merged in place, so the set never holds two keys for one
        /// path.
        /// </summary>
        private void AddAsChild( ComKey other )
        {
            var matchingChild = _children.Find( other );
            if (matchingChild != null)
            {
                matchingChild.Merge( other );
                return;
            }

            _children.Add(other);
        }

        public bool IsImmediateChild( Path other )
        {
            return _path.IsImmediateChild( other );
        }

        public bool IsChild( Path other )
        {
            return _path.IsChild( other );
        }
        /// <summary>
        /// Children present on both sides are merged recursively. Children only on the other side
        /// are attached as the same instances, not copies. The values are combined last.
        /// </summary>
        private ComKey Merge(ComKey other)
        {
            MatchingChildren(other).ForEach(matchingChild => 
                                                {
                                                    var otherChild = other._children.Find(matchingChild);
                                                    var merged = matchingChild.Merge(otherChild);
                                                    _children.Remove( matchingChild );
                                                    _children.Add( merged );
                                                });

            foreach ( var key in other._children.Except( _children ) )
            {
                _children.Add( key );
            }
            
            _values = Merge( other._values ).ToList();
            return this;
        }

        /// <summary>
        /// Existing values win on a name clash, with names compared case-insensitively. Example:
        /// this has Default=a and other has default=b and X=c, which gives Default=a and X=c.
        /// </summary>
        private IEnumerable<RegistryValue> Merge( IEnumerable<RegistryValue> newValues )
        {
            var left = _values.ToList();

            foreach ( var value in newValues )
            {
                if ( !left.Any( v => v.Name.Equals( value.Name, StringComparison.OrdinalIgnoreCase ) ) )
                {
                    left.Add( value );
                }
            }

            return left;
        }
        public bool IsWow
        {
            get
            {
                return RegexForWow.IsMatch(_path.SubKey);
            }
        }

        public RegistryHive Hive
        {
            get
            {
                return _path.Hive;
            }
        }

        public string Name
        {
            get
            {
                return _path.Name;
            }
        }

        /// <summary>
        /// Copies the value list and adds a clone of each child through Add, so every child lands
        /// as an immediate child with its own subtree.
        /// </summary>
        public ComKey DeepClone()
        {
            var result = new ComKey(_path, new List<RegistryValue>(_values));
            foreach (var child in _children)
            {
                result.Add(child.DeepClone());
            }
            return result;
        }

        #region IEquatable
        /// <summary>
        /// Compares paths only, so two keys at one path with different values are equal.
        /// </summary>
        public bool Equals( ComKey other )
        {
            if (other == null)
            {
                return false;
            }

            if (ReferenceEquals( this, other ))
            {
                return true;
            }

            return Equals( _path, other._path );
        }

        public override bool Equals( Object obj )
        {
            if (obj == null)
            {
                return false;
            }

            if (ReferenceEquals( this, obj ))
            {
                return true;
            }

            if (obj.GetType() != GetType())
            {
                return false;
            }

            return Equals( (ComKey)obj );
        }

        public override int GetHashCode()
        {
            return _path != null ? _path.GetHashCode() : 0;
        }
        #endregion

        public override string ToString()
        {
            return _path.FullPath;
        }

        public Path ImmediateChildOf( Path other )
        {
            return _path.ImmediateChildOf( other );
        }

        /// <summary>
        /// Finds the child through a probe key built for the combined path, which works because
        /// equality ignores values.
        /// </summary>
        public ComKey Child( string subKey )
        {
            var key = new ComKey(_path.Combine(subKey), Enumerable.Empty<RegistryValue>());
            return _children.Find(key);
        }

        public IEnumerable<string> ChildKeyNames
        {
            get
            {
                return _children.Select( k => k.Name );
            }
        }

        /// <summary>
        /// Names match case-insensitively. The default argument, an empty name, selects the key's
        /// unnamed value.
        /// </summary>
        internal RegistryValue Value( string valueName = "" )
        {
            return _values.FirstOrDefault( v => string.Equals( v.Name, valueName, StringComparison.OrdinalIgnoreCase ) );
        }

        /// <summary>
        /// Expands variables in the full path before checking whether the key exists in the
        /// registry.
        /// </summary>
        public bool Exists( IVariableExpander e )
        {
            return Key.Create( Path.Create( e.Expand( _path.FullPath ) ) ).Exists();
        }

        /// <summary>
        /// Runs the transformation as a visitor over this subtree, then returns the key it built.
        /// </summary>
        public ComKey Transform(IComKeyTransformation c)
        {
            Accept(c);
            return c.Key();
        }
    }
}
