using Newtonsoft.Json;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using PritaRel.Config;
using PritaRel.Tools;

namespace PritaRel.ConfigDescEditor
{
    /// <summary>
    /// Node of the editor tree wrapping one value reached by reflection from the root. A node
    /// stores no value itself: Data is re-read from the parent on every access, so edits made
    /// through one node are seen by all of its children.
    /// </summary>
    class DataInfo
    {
        private List<DataInfo> m_children = new List<DataInfo>();

        /// <summary>
        /// Constructor For Root
        /// </summary>
        /// <param name="x_treeRoot"></param>
        public DataInfo(DescTreeRoot x_treeRoot) : this(null, x_treeRoot.GetType())
        {
            Root = x_treeRoot; // The root shouldn't be useful
            m_memberInfoList.Clear();
            AddChildren();
        }

        public static UserInput UserInput { get; set; }

        public DescTreeRoot Root { get; }
        public DataInfo Parent { get; }
        public Type DataType { get; }
        public object Data
        {
            get
            {
                if (Parent == null)
                {
                    return Root;
                }
                else if (MemberInfo is FieldInfo l_fieldInfo)
                {
                    return l_fieldInfo.GetValue(Parent.Data);
                }
                else if (MemberInfo is PropertyInfo l_propInfo)
                {
                    return l_propInfo.GetValue(Parent.Data);
                }
                else
                {
                    // Array, list and dictionary items have no member to read, so the item is
                    // found by walking the parent's enumeration up to ArrayItemIndex.
                    // ArrayItemIndex 2 gives three MoveNext calls. This only matches when Children
                    // stays in the same order as the collection, which every add, insert, move and
                    // remove below has to keep.
                    var l_enumerator = (Parent.Data as IEnumerable).GetEnumerator();
                    for (var l_i = 0; l_i <= ArrayItemIndex; l_i++)
                    {
                        l_enumerator.MoveNext();
                    }
                    return l_enumerator.Current;
                }
            }
        }
        public MemberInfo MemberInfo { get; }
        public bool IsLeaf { get; }
        public IReadOnlyList<DataInfo> Children => m_children;
        public IReadOnlyList<MemberInfo> MemberInfoList => m_memberInfoList;
        public bool IsArray => ItemTypes != null;
        public IReadOnlyList<Type> ItemTypes { get; }

        private bool IsArrayItem => Parent?.IsArray ?? false;

        /// <summary>
        /// The position of this node in Parent.Children, found by reference comparison. Each call
        /// walks the whole sibling list, so Data and DisplayName on array items cost time in
        /// proportion to the list length.
        /// </summary>
        public int ArrayItemIndex
        {
            get
            {
                if (!IsArrayItem)
                {
                    throw new InvalidOperationException();
                }
                var l_index = 0;
                foreach (var l_child in Parent.Children)
                {
                    if (this == l_child)
                        return l_index;
                    l_index++;
                }
                // Reached when this node has been removed from its parent's children while a
                // reference to it was still kept.
                throw new InvalidOperationException();
            }
        }

        public string JsonName
        {
            get
            {
                
                try
                {
                    // A JsonProperty attribute with a constructor argument gives the serialized
                    // name, so the tree shows the same names as the JSON file. With no argument,
                    // the member name is used.
                    var l_jsonPropertyAttribute = MemberInfo.CustomAttributes.FirstOrDefault(a => a.AttributeType == typeof(JsonPropertyAttribute));
                    return l_jsonPropertyAttribute != null && l_jsonPropertyAttribute.ConstructorArguments.Count > 0 ? l_jsonPropertyAttribute.ConstructorArguments[0].Value as string : MemberInfo.Name;
                }
                catch
                {
                    //If it doesn't work, we simply return DataType Friendly name
                    return DataType.GetFriendlyName();
                }
            }
        }

        /// <summary>
        /// Permet de savoir si oui ou non une association est possible entre l'élément de l'arbre et la t_name de l'élément qui représente une variable de l'arbre.
        /// </summary>
        static string[] m_NameToBeDisplayedInTree = new string[] { "ErrorCode", "Version", "Index", "Index" };
        /// <summary>
        /// Permet de savoir si oui ou non une association est possible entre l'élément de l'arbre et la t_name de l'objet parent dans l'arbre qui nous permet de faire l'affichage des varaibles ci dessus.
        /// </summary>
        static string[] m_ObjectToBeDisplayedInTree = new string[] { "UserError", "DescVersionChange", "DeviceIndexData", "UpdateIndexData" };

        /// <summary>
        /// Permet de connaitre le niveau de compatibilité entre l'élément de l'arbre que l'on affiche et la varaible nécessaire pour savoir où on doit l'afficher dans l'arbre.
        /// Permet de sortir si on ne trouve pas les niveaux de compatibilités auprès de notre liste m_NameToBeDisplayedInTree et m_ObjectToBeDisplayedInTree.
        /// </summary>
        /// <returns>
        /// Level of belonging between the tree node and the variable in m_NameToBeDisplayedInTree.
        /// 0 = If The variable is not in the m_NameToBeDisplayedInTree array.
        /// 1 = If the variable is in the m_NameToBeDisplayedInTree array.
        /// 2 = If the variable is in the m_NameToBeDisplayedInTree array and If the variable tree node parent is one of the string in m_ObjectToBeDisplayedInTree.
        /// </returns>
        public byte NameDisplayLevel
        {
            // Level 1 covers Name, ShortName and leaf array items. Level 2 needs both the parent's
            // type name in m_ObjectToBeDisplayedInTree and this node's name in
            // m_NameToBeDisplayedInTree, but the two lists are not matched by position: any listed
            // name under any listed parent type gives 2.
            get
            {
                byte l_ParentBelonging = 0; // Niveau d'appartenance à l'arbre avec l'élément parent des variables
                // DisplayName calls this property on each child, and this property calls
                // DisplayName on that child. There is no loop only because the child's DisplayName
                // does not call back into its parent's label.
                if (DisplayName == "Name" || DisplayName == "ShortName" || IsSimpleArrayItem)
                    l_ParentBelonging = 1;
                else if (Parent.Data != null)
                {
                    if (Array.FindIndex(m_ObjectToBeDisplayedInTree, x_obj => x_obj == (Parent.DataType.Name)) >= 0) // recherche si la valeur de l'élément Parent des noms t_names appartient à l'arbre 
                        if (Array.FindIndex(m_NameToBeDisplayedInTree, x_obj => x_obj == (DisplayName)) >= 0) // recherche si l'élément de l'arbre que nous sommes en train d'afficher appartient à l'arbre.
                            l_ParentBelonging = 2;
                }
                return l_ParentBelonging;
            }
        }

        /// <summary>
        /// Permet de savoir si la variable que nous sommes en train d'afficher dans l'arbre n'est qu'une élément d'un tableau
        /// </summary>
        public bool IsSimpleArrayItem => IsArrayItem && IsLeaf;

        /// <summary>
        /// Permet de définir ce que l'on veut afficher dans les noeuds de l'arbre de la partie gauche
        /// </summary>
        public string DisplayName
        {
            get
            {
                // An item label looks like "[3]`TypeName`". The item has no member name of its own
                // to show.
                var l_displayName = IsArrayItem ?
                    $"[{ArrayItemIndex}]`{DataType.GetFriendlyName()}`" :
                    JsonName;
                if (IsArrayItem)
                {
                    if (IsLeaf)
                        l_displayName += $" : {Data}";
                    else
                    {
                        var l_level = 0;
                        // The lambda assigns l_level, so after FirstOrDefault it holds the level of
                        // the child that matched. That value decides which label format is used
                        // below.
                        var l_firstChild = Children.FirstOrDefault(a => (l_level = a.NameDisplayLevel) > 0); //Récupère la valeur nécessaire pour le niveau d'affichage dans l'arbre +  l'élément que l'on souhaite afficher dans l'arbre.
                        if (l_firstChild != null)
                        {
                            if(IsArray)
                                l_displayName += $" : (1st={l_firstChild.Data})";
                            else if (l_level > 1)
                                l_displayName += $" : {l_firstChild.DisplayName}={l_firstChild.Data}";
                            else
                                l_displayName += $" : {l_firstChild.Data}";
                        }
                    }
                }

                if (IsArray)
                {
                    // A null collection is shown as Count= 0, the same as an empty one.
                    var l_count = Data == null ? 0 : ((IEnumerable)Data).Cast<object>().Count();
                    l_displayName += $" [Count= {l_count}]";
                }

                return l_displayName;
            }
        }

        /// <summary>
        /// This list is static and shared by every node and every tree. Only the root constructor
        /// clears it, so it collects the members of the tree built most recently. The
        /// FirstOrDefault checks before each Add keep out duplicates.
        /// </summary>
        static List<MemberInfo> m_memberInfoList = new List<MemberInfo>();

        /// <summary>
        /// Private Constructor for generic node
        /// </summary>
        /// <param name="x_parent">See <see cref="Parent"/></param>
        /// <param name="x_dataType"></param>
        private DataInfo(DataInfo x_parent, Type x_dataType)
        {
            if (x_dataType == null)
            {
                throw new ArgumentNullException(nameof(x_dataType));
            }
            Parent = x_parent;
            DataType = x_dataType;
            Root = Parent?.Root;
            // Leaves are values edited as text: strings, enums, primitives and object. Decimal,
            // DateTime and structs are not primitive, so they become inner nodes and their members
            // are shown as children.
            IsLeaf = x_dataType == typeof(string) || x_dataType.IsEnum || x_dataType.IsPrimitive || x_dataType == typeof(object);

            var l_isArrayType = IsArrayType(DataType);
            if (l_isArrayType)
            {
                // The item type comes from the IEnumerable<T> interface. A type that implements
                // only the non-generic IEnumerable has no such interface, so FirstOrDefault
                // returns null here and this line throws.
                var l_itemBaseType = x_dataType.GetInterfaces().FirstOrDefault(t => t.IsGenericType && t.GetGenericTypeDefinition() == typeof(IEnumerable<>)).GenericTypeArguments[0];
                // Every loaded concrete type assignable to the item type is offered as a possible
                // item type. This scans all assemblies each time an array node is built. When the
                // scan finds nothing, for example when the item type is an interface with no
                // implementation, the base type itself is used.
                var l_list = AppDomain.CurrentDomain.GetAssemblies().SelectMany(a => a.GetTypes().Where(t => !t.IsAbstract && l_itemBaseType.IsAssignableFrom(t))).ToArray();
                ItemTypes = l_list.Any() ? l_list : new Type[] { l_itemBaseType };
            }

            if (m_memberInfoList.FirstOrDefault(x_m => x_m == x_dataType) == null) m_memberInfoList.Add(x_dataType);
            if (x_dataType.BaseType == typeof(Enum))
            {
                foreach (var l_field in x_dataType.GetFields())
                    if (m_memberInfoList.FirstOrDefault(x_m => x_m == l_field) == null) m_memberInfoList.Add(l_field);
            }
        }

        /// <summary>
        /// Private Constructor for field node
        /// </summary>
        /// <param name="x_parent"></param>
        /// <param name="x_fieldInfo"></param>
        private DataInfo(DataInfo x_parent, FieldInfo x_fieldInfo) : this(x_parent, x_fieldInfo.FieldType)
        {
            MemberInfo = x_fieldInfo;
            if (m_memberInfoList.FirstOrDefault(x_m => x_m == x_fieldInfo) == null) m_memberInfoList.Add(x_fieldInfo);
            AddChildren();
        }

        /// <summary>
        /// Private Constructor for property node 
        /// </summary>
        /// <param name="x_parent"></param>
        /// <param name="x_propInfo"></param>
        private DataInfo(DataInfo x_parent, PropertyInfo x_propInfo) : this(x_parent, x_propInfo.PropertyType)
        {
            MemberInfo = x_propInfo;
            if (m_memberInfoList.FirstOrDefault(x_m => x_m == x_propInfo) == null) m_memberInfoList.Add(x_propInfo);
            AddChildren();
        }

        
        /// <summary>
        /// Adding All Children
        /// </summary>
        private void AddChildren()
        {
            var l_curData = Data;
            if (IsLeaf || l_curData == null)
            {
                return;
            }

            if (IsArray)
            {
                var l_array = (IEnumerable)l_curData;
                foreach (var l_item in l_array)
                {
                    // A null item gives a null type, so the generic constructor throws
                    // ArgumentNullException. The concrete runtime type is used so that items of
                    // derived types show their own members.
                    var l_childArrayItem = new DataInfo(this, l_item?.GetType());
                    m_children.Add(l_childArrayItem);
                    l_childArrayItem.AddChildren();
                }
            }
            else
            {
                // Private members marked JsonProperty come first, walking up the base types, and
                // then public ones. Because PasteFields and CreateAndPasteItem match children by
                // index, this order must not change between two nodes of the same type.
                foreach (var l_child in GetPrivateChildren(l_curData))
                {
                    m_children.Add(l_child);
                }
                foreach (var l_child in GetPublicChildren(l_curData))
                {
                    m_children.Add(l_child);
                }
            }            
        }

        private IEnumerable<DataInfo> GetPrivateChildren(object x_obj)
        {
            var l_type = x_obj.GetType();
            while (l_type != null)
            {
                foreach (var l_child in l_type.GetFields(BindingFlags.Instance | BindingFlags.NonPublic)
                                      .Where(f => f.CustomAttributes.Any(a => a.AttributeType == typeof(JsonPropertyAttribute)))
                                      .Select(f => new DataInfo(this, f)))
                {
                    yield return l_child;
                }
                foreach (var l_child in l_type.GetProperties(BindingFlags.Instance | BindingFlags.NonPublic)
                                      .Where(m => m.CustomAttributes.Any(a => a.AttributeType == typeof(JsonPropertyAttribute)))
                                      .Select(p => new DataInfo(this, p)))
                {
                    yield return l_child;
                }
                l_type = l_type.BaseType;
            }
        }

        private IEnumerable<DataInfo> GetPublicChildren(object x_obj)
        {
            // Public members are collected from the runtime type only once, base types included.
            // Members without JsonIgnore are shown even if the serializer would not write them.
            foreach (var l_child in x_obj.GetType().GetFields(BindingFlags.Instance | BindingFlags.Public)
                                .Where(m => m.CustomAttributes.All(a => a.AttributeType != typeof(JsonIgnoreAttribute)))
                                .Select(f => new DataInfo(this, f)))
            {
                yield return l_child;
            }
            foreach (var l_child in x_obj.GetType().GetProperties(BindingFlags.Instance | BindingFlags.Public)
                               .Where(m => m.CustomAttributes.All(a => a.AttributeType != typeof(JsonIgnoreAttribute)))
                               .Select(p => new DataInfo(this, p)))
            {
                yield return l_child;
            }
        }

        private static bool IsArrayType(Type x_type)
        {
            // DescTreeNode types are shown as objects even when they are enumerable, and strings
            // are never treated as collections.
            return x_type != typeof(string) && !typeof(DescTreeNode).IsAssignableFrom(x_type) && typeof(IEnumerable).IsAssignableFrom(x_type) ;
        }

        private static object CreateDataForType(Type x_type)
        {
            if (x_type == typeof(DescTreeVar))
                return new DescTreeVar(DescTreeVar.VarType.Byte);
            else if (x_type == typeof(string))
                return string.Empty;
            else if (x_type.Name == typeof(IReadOnlyList<>).Name)
            {
                var l_listType = typeof(List<>).MakeGenericType(x_type.GenericTypeArguments);
                var l_list = (IList)Activator.CreateInstance(l_listType);
                return l_list.GetType().GetMethod("AsReadOnly").Invoke(l_list, null);
            }
            else if (x_type.Name == typeof(IReadOnlyDictionary<,>).Name || x_type.Name == typeof(Dictionary<,>).Name)
            {
                var l_dictType = typeof(Dictionary<,>).MakeGenericType(x_type.GenericTypeArguments);
                return (IDictionary)Activator.CreateInstance(l_dictType);
            }
            else if (IsArrayType(x_type))
            {
                // GetElementType works only for T[] types. Any other enumerable type, such as
                // List<T>, gets an empty List<T> of its generic arguments.
                if (x_type.IsArray)
                    return Array.CreateInstance(x_type.GetElementType(), 0);
                return Activator.CreateInstance(typeof(List<>).MakeGenericType(x_type.GenericTypeArguments));
            }
            else
            {
                return Activator.CreateInstance(x_type);
            }
        }

        public bool PasteFields(DataInfo x_source)
        {
            // Only leaf values are copied, matched by child index. Both nodes have the same
            // DataType and therefore the same member order. Inner objects are not copied.
            if (x_source.DataType != DataType)
                return false;

            for (var i = 0; i < Children.Count; i++)
            {
                if (Children[i].IsLeaf)
                {
                    (Children[i].MemberInfo as FieldInfo)?.SetValue(Children[i].Parent.Data, x_source.Children[i].Data);
                    (Children[i].MemberInfo as PropertyInfo)?.SetValue(Children[i].Parent.Data, x_source.Children[i].Data);
                }
            }

            return true;
        }

        public int Move(bool x_up, ref DataInfo[] x_data)
        {
            if (IsArrayItem)
            {
                var l_arrayIndex = ArrayItemIndex;
                // Returns -1 when the item is already at the end it is being moved towards. In all
                // move cases the two swapped positions are l_newArrayIndex and l_newArrayIndex +
                // 1. Moving item 3 up gives 2 and 3, and moving item 3 down gives 3 and 4.
                if ((x_up && l_arrayIndex == 0) || (!x_up && l_arrayIndex == Parent.Children.Count - 1))
                    return -1;

                // l_newArrayIndex is the lower of the two positions to be swapped, and it is also
                // the value returned.
                var l_newArrayIndex = x_up ? l_arrayIndex - 1 : l_arrayIndex;// ici on recherche les valeurs pour le bon positionnement dans les tableaux

                if (Parent.DataType.IsArray)
                {
                    var l_array = Parent.Data as Array;
                    var l_tmp = l_array.GetValue(l_newArrayIndex);
                    l_array.SetValue(l_array.GetValue(l_newArrayIndex + 1), l_newArrayIndex);
                    l_array.SetValue(l_tmp, l_newArrayIndex + 1);

                    // The child nodes are swapped along with the data, so that ArrayItemIndex
                    // keeps pointing at the right item. x_data receives the two swapped nodes in
                    // their new order.
                    var l_tmpDataInfo = Parent.m_children[l_newArrayIndex];
                    x_data[0] = Parent.m_children[l_newArrayIndex] = Parent.m_children[l_newArrayIndex + 1];
                    x_data[1] = Parent.m_children[l_newArrayIndex + 1] = l_tmpDataInfo;
                    return l_newArrayIndex;
                }
                else if (Parent.Data.GetType().Name == typeof(ReadOnlyCollection<>).Name)
                {
                    var l_listType = typeof(List<>).MakeGenericType(Parent.DataType.GenericTypeArguments);
                    // A ReadOnlyCollection cannot change, so its content is copied into a new
                    // List<T>, edited, wrapped again and written back into the parent's member.
                    var l_list = (IList)Activator.CreateInstance(l_listType, Parent.Data);
                    // The item is found by this node's position, not by equality, so duplicate
                    // items move the right one.
                    var l_itemData = Data;

                    l_list.RemoveAt(l_arrayIndex);
                    l_list.Insert(x_up ? l_arrayIndex - 1 : l_arrayIndex + 1, l_itemData);

                    Parent.UpdateData(l_list.GetType().GetMethod("AsReadOnly").Invoke(l_list, null));
                    var l_tmpDataInfo = Parent.m_children[l_newArrayIndex];
                    x_data[0] = Parent.m_children[l_newArrayIndex] = Parent.m_children[l_newArrayIndex + 1];
                    x_data[1] = Parent.m_children[l_newArrayIndex + 1] = l_tmpDataInfo;
                    return l_newArrayIndex;
                }
                else if (Parent.Data is IList l_list) // List
                {
                    var l_itemData = Data;

                    l_list.RemoveAt(l_arrayIndex);
                    l_list.Insert(x_up ? l_arrayIndex - 1 : l_arrayIndex + 1, l_itemData);

                    var l_tmpDataInfo = Parent.m_children[l_newArrayIndex];
                    x_data[0] = Parent.m_children[l_newArrayIndex] = Parent.m_children[l_newArrayIndex + 1];
                    x_data[1] = Parent.m_children[l_newArrayIndex + 1] = l_tmpDataInfo;
                    return l_newArrayIndex;
                }
                else if (Parent.Data is IDictionary l_dict) // Dictionary
                {
                    // Cannot be sorted
                    // Problem: The Description Tree Editor don't permit to change the order of key-value in a dictionary
                    // (the problem can be solved with the right to edit the key name)
                }
            }

            // Returns -2 when the item is not in a collection, or when its parent is a dictionary,
            // which keeps no order that can be changed.
            return -2;//Il y a une incohérence de case : le déplacement de variable n'a pas fonctionné
        }

        private void CreateAndPasteItem(DataInfo x_source)
        {
            // Copies the source subtree into this new node, matching children by index. An inner
            // child that is not null is first created empty here and then filled in recursively.
            // Collection items are added one by one with the source item's type, and plain items
            // take the source item's value.
            for (var i = 0; i < x_source.Children.Count; i++)
            {
                if (x_source.Children[i].IsLeaf)
                {
                    (Children[i].MemberInfo as FieldInfo)?.SetValue(Children[i].Parent.Data, x_source.Children[i].Data);
                    (Children[i].MemberInfo as PropertyInfo)?.SetValue(Children[i].Parent.Data, x_source.Children[i].Data);
                }
                else if (x_source.Children[i].Data != null)
                {
                    // A member that the new object's constructor already filled is created anew.
                    if (Children[i].Data != null)
                        Children[i].ClearData();
                    Children[i].CreateData();
                    if (Children[i].IsArray)
                    {
                        foreach (var l_child in x_source.Children[i].Children)
                        {
                            var l_newChild = Children[i].AddArrayItem(l_child.DataType);
                            if (l_child.IsLeaf)
                                l_newChild.UpdateData(l_child.Data);
                            l_newChild.CreateAndPasteItem(l_child);
                        }
                    }
                    else
                        Children[i].CreateAndPasteItem(x_source.Children[i]);
                } 
            }
        }

        /// <summary>
        /// Permet de modifier un itemData pour le placé juste avant (placement dynamique de l'affichage de l'arbre à droite de l'écran sans le réloader)
        /// Permet de récupérer la valeur de l'ItemData de l'arbre et de la modifier pour l'ajout dans l'arrayItem.
        /// Retourne un data info (itemData) enregistré.
        /// </summary>
        /// <param name="x_paste"></param>
        /// <returns></returns>
        public DataInfo InsertArrayItem(bool x_paste = false)
        {
            if (!Parent.IsArray)
            {
                throw new InvalidOperationException("This variable doesn't belong to an array");
            }
            
            // The new item gets the exact type of this node's data, and it is placed before this
            // node, at its current index.
            var l_itemData = CreateDataForType(DataType);
            var l_index = ArrayItemIndex;

            if (Parent.DataType.IsArray)
            {
                var l_array = Parent.Data as Array;
                // A T[] has a fixed length, so a new array one item longer is built. Items before
                // l_index are copied to the same place, the new item goes at l_index, and the rest
                // are shifted up by one. Inserting at 1 into [a,b] gives [a,new,b].
                var l_newArray = Array.CreateInstance(Parent.DataType.GetElementType(), l_array.Length + 1);
                var l_iIndexOfInsertItem = 0;
                for (; l_iIndexOfInsertItem < l_index; l_iIndexOfInsertItem++)
                    l_newArray.SetValue(l_array.GetValue(l_iIndexOfInsertItem), l_iIndexOfInsertItem);
                l_newArray.SetValue(l_itemData, l_iIndexOfInsertItem);
                for (; l_iIndexOfInsertItem < l_array.Length; l_iIndexOfInsertItem++)
                    l_newArray.SetValue(l_array.GetValue(l_iIndexOfInsertItem), l_iIndexOfInsertItem + 1);
                Parent.UpdateData(l_newArray);
            }
            else if (Parent.Data.GetType().Name == typeof(ReadOnlyCollection<>).Name)
            {
                var l_listType = typeof(List<>).MakeGenericType(Parent.DataType.GenericTypeArguments);
                var l_list = (IList)Activator.CreateInstance(l_listType, Parent.Data);
                l_list.Insert(l_index, l_itemData);
                Parent.UpdateData(l_list.GetType().GetMethod("AsReadOnly").Invoke(l_list, null));
            }
            else if (Parent.Data is IList l_list) // List
            {
                l_list.Insert(l_index, l_itemData);
            }
            else // Dictionary
            {
                throw new InvalidOperationException("This dictionary variable can't be inserted into an array");
            }

            var l_itemInfo = new DataInfo(Parent, DataType);
            // The new node is inserted in Children at the same index as the data, before
            // AddChildren. AddChildren reads Data through ArrayItemIndex, so this order matters.
            Parent.m_children.Insert(l_index, l_itemInfo);
            l_itemInfo.AddChildren();

            if (x_paste)
                l_itemInfo.CreateAndPasteItem(this);
            return l_itemInfo;
        }

        public enum RefreshType
        {
            None,
            RefreshField,
            RefreshParent,
            Cancel,
        }

        /// <summary>
        /// Permet de modifier la valeur de l'ItemData une fois que l'utilisateur a modifié la valeur dans l'arbre à droite de l'écran.
        /// On recupère la nouvelle valeur que l'utilisateur a rentré dans l'arbre et on la stocke dans la valeur de l'itemInfo (présente dans ITemData) afin de mettre à jour la variable _we.
        /// </summary>
        /// <param name="x_newValue"></param>
        public RefreshType UpdateData(string x_newValue, out string x_modifiedVal)
        {
            var l_retVal = RefreshType.RefreshField;
            // Only leaves whose parent holds data can be edited from text.
            if (!IsLeaf || Parent?.Data == null)
                throw new InvalidOperationException();
            x_modifiedVal = "";

            try
            {
                var l_previousData = (MemberInfo as FieldInfo)?.GetValue(Parent.Data) ?? (MemberInfo as PropertyInfo)?.GetValue(Parent.Data);
                x_modifiedVal = l_previousData?.ToString() ?? "";
                // The text is compared with ToString of the old value. When they are equal,
                // nothing is written and no refresh is needed.
                if (x_modifiedVal == x_newValue)
                    return RefreshType.None;

                //Special cases

                object l_value;

                // A FormatException or OverflowException from parsing is caught below and shown as
                // a warning. When one is thrown, nothing has been written yet.
                if ((l_value = ParseSimpleObject(DataType, x_newValue)) != null)
                {
                    UpdateData(l_value);
                }

                if (Parent.Data is DescTreeVar l_descTreeVar)
                {
                    // The Default value of a DescTreeVar is parsed again with the variable's
                    // declared type, not with the member type, and stored directly.
                    if (JsonName == "Default")
                    {
                        if ((l_value = ParseSimpleObject(DescTreeVar.GetType(l_descTreeVar.Type), x_newValue)) != null)
                        {
                            (MemberInfo as FieldInfo)?.SetValue(Parent.Data, l_value);
                            (MemberInfo as PropertyInfo)?.SetValue(Parent.Data, l_value);
                        }
                    }

                    if (JsonName == "Default" || JsonName == "Min" || JsonName == "Max" || JsonName == "BitSize")
                    {
                        try
                        {
                            // When the coherence check fails, the old value is written back
                            // through the member only, so the edit is undone.
                            DescTreeVar.CheckDescTreeVarCoherence(l_descTreeVar);
                        }
                        catch (Exception exception)
                        {
                            UserInput.Show(
                                $"Desc. Tree Variable is not coherent for '{DisplayName}':\n{exception.Message}.\nAutomatic set it to its old value",
                                "Property changed", MessageSeverity.Warning);
                            (MemberInfo as FieldInfo)?.SetValue(Parent.Data, l_previousData);
                            (MemberInfo as PropertyInfo)?.SetValue(Parent.Data, l_previousData);
                            return RefreshType.None;
                        }
                    }
                    else if (JsonName == "Type")
                    {
                        var l_defInfo = new DescTreeVar(l_descTreeVar.Type);
                        var l_answer = UserInput.Show(
                            "Desc. Tree Variable default values for this type will be loaded", "Property changed",
                            UserInputChoices.OkCancel, UserInputResponse.Cancel, MessageSeverity.None);
                        if (l_answer == UserInputResponse.Cancel)
                        {
                            (MemberInfo as FieldInfo)?.SetValue(Parent.Data, l_previousData);
                            (MemberInfo as PropertyInfo)?.SetValue(Parent.Data, l_previousData);
                            return RefreshType.Cancel;
                        }

                        // When the type changes, Min, Max and Default are reset to those of a
                        // fresh DescTreeVar of the new type, after the user confirms. BitSize is
                        // set through its child node because it may not be a public property. The
                        // whole parent is refreshed.
                        Parent.DataType.GetProperty("Min")?.SetValue(l_descTreeVar, l_defInfo.Min);
                        Parent.DataType.GetProperty("Max")?.SetValue(l_descTreeVar, l_defInfo.Max);
                        Parent.DataType.GetProperty("Default")?.SetValue(l_descTreeVar, l_defInfo.Default);
                        var l_bitSizeDataInfo = Parent.Children.First(x_f => x_f.JsonName == "BitSize");
                        (l_bitSizeDataInfo.MemberInfo as FieldInfo)?.SetValue(l_bitSizeDataInfo.Parent.Data, l_defInfo.BitSize);
                        l_retVal = RefreshType.RefreshParent;
                    }
                }

                // A text that matched no type in the parser leaves l_value null, so the value
                // shown becomes null.
                x_modifiedVal = l_value?.ToString();
            }
            catch (FormatException)
            {
                UserInput.Show(
                    $"Format is incorrect for '{Parent.DisplayName}'.\nAutomatic set it to its old value",
                    "Property changed", MessageSeverity.Warning);
                return RefreshType.None;
            }
            catch (OverflowException)
            {
                UserInput.Show(
                    $"Out of Range value for '{Parent.DisplayName}'.\nAutomatic set it to its old value",
                    "Property changed", MessageSeverity.Warning);
                return RefreshType.None;
            }

            return l_retVal;
        }
        
        private static object ParseSimpleObject(Type x_type, string x_value)
        {
            object l_value = null;
            if (x_type == typeof(string))
                l_value = x_value;
            else if (x_type == typeof(bool))
                l_value = bool.Parse(x_value);
            else if (x_type == typeof(sbyte))
                l_value = sbyte.Parse(x_value);
            else if (x_type == typeof(byte))
                l_value = byte.Parse(x_value);
            else if (x_type == typeof(short))
                l_value = short.Parse(x_value);
            else if (x_type == typeof(ushort))
                l_value = ushort.Parse(x_value);
            else if (x_type == typeof(int))
                l_value = int.Parse(x_value);
            else if (x_type == typeof(uint))
                l_value = uint.Parse(x_value);
            else if (x_type == typeof(long))
                l_value = long.Parse(x_value);
            else if (x_type == typeof(ulong))
                l_value = ulong.Parse(x_value);
            else if (x_type.BaseType == typeof(Enum))
                l_value = Enum.Parse(x_type, x_value);
            return l_value;
        }

        private void UpdateData(object x_obj)
        {
            if (Parent == null)
            {
                throw new InvalidOperationException();
            }
            // A dictionary entry is a KeyValuePair, which is immutable. A new value replaces the
            // entry's value in the dictionary. A new key removes the entry and adds it again with
            // the same value, which can change where the entry appears in the enumeration. Adding
            // a key that already exists throws.
            if (Parent.DataType.Name == typeof(KeyValuePair<,>).Name)
            {
                var l_dictParent = (Parent.Parent.Data as IDictionary);
                var l_keyParent = Parent.DataType.GetProperty("Key").GetValue(Parent.Data, null);
                if (DisplayName == "Value")
                    l_dictParent[l_keyParent] = x_obj;
                else
                {
                    var l_valueParent = l_dictParent[l_keyParent];
                    l_dictParent.Remove(l_keyParent);
                    l_dictParent.Add(x_obj, l_valueParent);
                }
            }
            else if (IsArrayItem)
            {
                // The item is written into the collection by index and not through a member.
                Parent.ChangeArrayItem(ArrayItemIndex, x_obj);
            }
            else if (MemberInfo is FieldInfo l_fieldInfo)
            {
                l_fieldInfo.SetValue(Parent.Data, x_obj);
            }
            else if (MemberInfo is PropertyInfo l_propInfo)
            {
                l_propInfo.SetValue(Parent.Data, x_obj);
            }
        }

        public void CreateData()
        {
            if (Data != null)
            {
                // Only a null member can be created. Its children are built straight after, from
                // the new object.
                throw new InvalidOperationException();
            }
            var l_obj = CreateDataForType(DataType);
            (MemberInfo as FieldInfo)?.SetValue(Parent.Data, l_obj);
            (MemberInfo as PropertyInfo)?.SetValue(Parent.Data, l_obj);
            AddChildren();
        }

        public void ClearData()
        {
            if (Data == null)
            {
                throw new InvalidOperationException();
            }
            (MemberInfo as FieldInfo)?.SetValue(Parent.Data, null);
            (MemberInfo as PropertyInfo)?.SetValue(Parent.Data, null);
            // The children are dropped because Data is now null and none of them could be read
            // anymore.
            m_children.Clear();
        }

        public DataInfo AddArrayItem(Type x_itemType)
        {
            if (!IsArray)
            {
                throw new InvalidOperationException();
            }
            
            // A new item starts from the default object of the chosen type, so that type needs a
            // parameterless constructor or a case in CreateDataForType.
            var l_itemData = CreateDataForType(x_itemType);
            if (DataType.IsArray)
            {
                var l_array = Data as Array;
                var l_newArray = Array.CreateInstance(DataType.GetElementType(), l_array.Length + 1);
                for (int i = 0; i < l_array.Length; i++)
                {
                    l_newArray.SetValue(l_array.GetValue(i), i);
                }
                l_newArray.SetValue(l_itemData, l_array.Length);
                UpdateData(l_newArray);
            }
            else if (Data.GetType().Name == typeof(ReadOnlyCollection<>).Name)
            {
                var l_listType = typeof(List<>).MakeGenericType(DataType.GenericTypeArguments);
                var l_list = (IList)Activator.CreateInstance(l_listType, Data);
                l_list.Add(l_itemData);
                UpdateData(l_list.GetType().GetMethod("AsReadOnly").Invoke(l_list, null));
            }
            else if (Data is IList l_list) // List
            {
                l_list.Add(l_itemData);
            }
            else // Dictionary
            {
                var l_dict = Data as IDictionary;
                var l_itemDataType = l_itemData.GetType();
                // A dictionary item is built as a KeyValuePair. A null key becomes "New", and so
                // does a null value that can hold a string; any other null value is a new object.
                // When that key is already taken, a string key stops the add and returns null, and
                // any other key is replaced by the entry count cast to Byte, which assumes the
                // dictionary has byte keys.
                var l_key = l_itemDataType.GetProperty("Key").GetValue(l_itemData, null) ?? "New";
                if (l_dict.Contains(l_key))
                {
                    // Key already exists
                    if ((l_key is string))
                    {
                        UserInput.ShowAlways("Rename 'New' key before adding a new one", "Add Array Item");
                        return null;
                    }
                    else
                        l_key = (Byte)l_dict.Count;
                }
                var l_valueType = l_itemDataType.GenericTypeArguments[1];
                var l_value = l_itemDataType.GetProperty("Value").GetValue(l_itemData, null) ?? (l_valueType.IsAssignableFrom(typeof(string)) ? "New" : CreateDataForType(l_valueType));
                l_dict.Add(l_key, l_value);
            }

            // The node is appended last, in the same position as the data added above.
            var l_itemInfo = new DataInfo(this, x_itemType);
            m_children.Add(l_itemInfo);
            l_itemInfo.AddChildren();

            return l_itemInfo;
        }

        public int RemoveArrayItem(DataInfo x_itemDataInfo)
        {
            if (!IsArray)
            {
                throw new InvalidOperationException();
            }
            
            var l_indexOfDataInfoRemove = m_children.IndexOf(x_itemDataInfo);
            if (l_indexOfDataInfoRemove < 0)
            {
                throw new ArgumentException(nameof(x_itemDataInfo));
            }

            if (DataType.IsArray)
            {
                var l_array = Data as Array;
                var l_newArray = Array.CreateInstance(DataType.GetElementType(), l_array.Length - 1);
                var l_indexToSkip = l_indexOfDataInfoRemove;
                // Every item except the one at the removed index is copied, and the items after it
                // are shifted down by one. Removing 1 from [a,b,c] gives [a,c].
                // l_indexToSkip is set to -1 once the removed index is passed and acts
                // as the shift flag.
                for (int l_i = 0; l_i < l_array.Length; l_i++)
                {
                    if (l_i != l_indexToSkip)
                    {
                        l_newArray.SetValue(l_array.GetValue(l_i), l_i + (l_indexToSkip == -1 ? -1 : 0));
                    }
                    else
                    {
                        l_indexToSkip = -1;
                    }
                }

                if (!(l_indexToSkip == -1))
                {
                    throw new InvalidOperationException();
                }

                UpdateData(l_newArray);
            }
            else if (Data.GetType().Name == typeof(ReadOnlyCollection<>).Name)
            {
                var l_listType = typeof(List<>).MakeGenericType(DataType.GenericTypeArguments);
                var l_list = (IList)Activator.CreateInstance(l_listType, Data);
                l_list.RemoveAt(l_indexOfDataInfoRemove);
                UpdateData(l_list.GetType().GetMethod("AsReadOnly").Invoke(l_list, null));
            }
            else if (m_children[l_indexOfDataInfoRemove].DataType.Name == typeof(KeyValuePair<,>).Name)
            {
                var l_dict = Data as IDictionary;
                var l_key = m_children[l_indexOfDataInfoRemove].DataType.GetProperty("Key").GetValue(m_children[l_indexOfDataInfoRemove].Data, null);
                l_dict.Remove(l_key);
            }
            else // List
            {
                var l_list = (IList)Data;
                l_list.RemoveAt(l_indexOfDataInfoRemove);
            }

            // The data is changed before the child node is removed, while the node can still be
            // used to find its key.
            m_children.RemoveAt(l_indexOfDataInfoRemove);
            return l_indexOfDataInfoRemove;
        }

        /// <summary>
        /// Function to change an array item
        /// </summary>
        /// <param name="x_index"></param>
        /// <param name="x_item"></param>
        public void ChangeArrayItem(int x_index, object x_item)
        {
            if (!IsArray)
            {
                throw new InvalidOperationException();
            }
            
            if (DataType.IsArray)
            {
                var l_array = Data as Array;
                // Array elements are changed in place. The array is not replaced, so its length
                // stays the same.
                l_array.SetValue(x_item, x_index);
            }
            else if (Data.GetType().Name == typeof(ReadOnlyCollection<>).Name)
            {
                var l_listType = typeof(List<>).MakeGenericType(DataType.GenericTypeArguments);
                var l_list = (IList)Activator.CreateInstance(l_listType, Data);
                l_list[x_index] = x_item;
                UpdateData(l_list.GetType().GetMethod("AsReadOnly").Invoke(l_list, null));
            }
            else // List
            {
                var l_list = (IList)Data;
                l_list[x_index] = x_item;
            }
        }

    }
}
