// Stand-in for Android.Widget's adapter views and adapters (Mono.Android): ListView, GridView and
// ExpandableListView ask their adapter for the row views of the rows on screen (a window of VisibleRows rows from
// FirstVisiblePosition; a person scrolls to a row before tapping it), keep the check state of rows by the list's
// choice mode, start the multi-choice action mode on a long press, and refresh when the adapter's data changes.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Android.App;
using Android.Content;
using Android.Util;
using Android.Views;

namespace Android.Widget
{
    public enum ChoiceMode { None = 0, Single = 1, Multiple = 2, MultipleModal = 3 }

    public interface IListAdapter
    {
        int Count { get; }
        Java.Lang.Object GetItem(int position);
        long GetItemId(int position);
        View GetView(int position, View convertView, ViewGroup parent);
    }

    public abstract class BaseAdapter : Java.Lang.Object, IListAdapter
    {
        internal event Action DataSetChanged;

        public abstract int Count { get; }
        public abstract Java.Lang.Object GetItem(int position);
        public abstract long GetItemId(int position);
        public abstract View GetView(int position, View convertView, ViewGroup parent);

        public void NotifyDataSetChanged() => DataSetChanged?.Invoke();
    }

    public abstract class BaseAdapter<T> : BaseAdapter
    {
        public abstract T this[int position] { get; }
        public override Java.Lang.Object GetItem(int position) => this[position] as Java.Lang.Object;
    }

    public class ArrayAdapter : BaseAdapter
    {
        private readonly Context _context;
        private readonly int _resource;
        private readonly List<object> _objects;

        public ArrayAdapter(Context context, int resource, IList objects)
        {
            _context = context;
            _resource = resource;
            _objects = objects.Cast<object>().ToList();
        }

        public override int Count => _objects.Count;
        public override Java.Lang.Object GetItem(int position) => _objects[position] as Java.Lang.Object ?? (_objects[position] is string s ? (Java.Lang.Object)s : null);
        public override long GetItemId(int position) => position;
        public void AddAll(ICollection items) { _objects.AddRange(items.Cast<object>()); NotifyDataSetChanged(); }
        public void Clear() { _objects.Clear(); NotifyDataSetChanged(); }

        public override View GetView(int position, View convertView, ViewGroup parent)
        {
            View view = convertView ?? LayoutInflater.FromContext(_context).Inflate(_resource, parent, false);
            // A layout whose root is not a TextView comes back unchanged and with no text in this
            // stub, whereas Android's ArrayAdapter throws IllegalStateException when it finds no
            // TextView to fill.
            if (view is TextView text) text.Text = _objects[position]?.ToString();
            return view;
        }
    }

    public class ArrayAdapter<T> : ArrayAdapter
    {
        public ArrayAdapter(Context context, int resource, T[] objects) : base(context, resource, objects) { }
        public ArrayAdapter(Context context, int resource, IList<T> objects) : base(context, resource, objects.ToList()) { }
    }

    public interface IExpandableListAdapter
    {
        int GroupCount { get; }
        int GetChildrenCount(int groupPosition);
        View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        long GetChildId(int groupPosition, int childPosition);
    }

    public abstract class BaseExpandableListAdapter : Java.Lang.Object, IExpandableListAdapter
    {
        internal event Action DataSetChanged;

        public abstract int GroupCount { get; }
        public abstract bool HasStableIds { get; }
        public abstract Java.Lang.Object GetChild(int groupPosition, int childPosition);
        public abstract long GetChildId(int groupPosition, int childPosition);
        public abstract int GetChildrenCount(int groupPosition);
        public abstract View GetChildView(int groupPosition, int childPosition, bool isLastChild, View convertView, ViewGroup parent);
        public abstract Java.Lang.Object GetGroup(int groupPosition);
        public abstract long GetGroupId(int groupPosition);
        public abstract View GetGroupView(int groupPosition, bool isExpanded, View convertView, ViewGroup parent);
        public abstract bool IsChildSelectable(int groupPosition, int childPosition);

        public void NotifyDataSetChanged() => DataSetChanged?.Invoke();
    }

    public abstract class AdapterView : ViewGroup
    {
        protected AdapterView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public class ItemClickEventArgs : EventArgs
        {
            public ItemClickEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
            public bool Handled { get; set; } = true;
        }

        public class ItemSelectedEventArgs : EventArgs
        {
            public ItemSelectedEventArgs(AdapterView parent, View view, int position, long id) { Parent = parent; View = view; Position = position; Id = id; }
            public AdapterView Parent { get; }
            public View View { get; }
            public int Position { get; }
            public long Id { get; }
        }

        public class NothingSelectedEventArgs : EventArgs
        {
            public NothingSelectedEventArgs(AdapterView parent) { Parent = parent; }
            public AdapterView Parent { get; }
        }

        public event EventHandler<ItemClickEventArgs> ItemClick;
        public event EventHandler<ItemClickEventArgs> ItemLongClick;
        public event EventHandler<ItemSelectedEventArgs> ItemSelected;
        public event EventHandler<NothingSelectedEventArgs> NothingSelected;

        internal bool RaiseItemClick(View view, int position, long id)
        {
            if (ItemClick == null) return false;
            ItemClick(this, new ItemClickEventArgs(this, view, position, id));
            return true;
        }

        internal bool RaiseItemLongClick(View view, int position, long id)
        {
            if (ItemLongClick == null) return false;
            var args = new ItemClickEventArgs(this, view, position, id);
            ItemLongClick(this, args);
            return args.Handled;
        }
    }

    public abstract class AbsListView : AdapterView
    {
        private IListAdapter _adapter;
        private readonly List<View> _footers = new List<View>();
        private bool _refreshing;
        private IMultiChoiceModeListener _multiChoiceListener;
        private ActionMode _actionMode;

        protected AbsListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public interface IMultiChoiceModeListener : ActionMode.ICallback
        {
            void OnItemCheckedStateChanged(ActionMode mode, int position, long id, bool @checked);
        }

        /// <summary>How many rows fit on the screen this host plays.</summary>
        public static int VisibleRows { get; set; } = 12;

        public ChoiceMode ChoiceMode { get; set; }
        public SparseBooleanArray CheckedItemPositions { get; } = new SparseBooleanArray();
        public int FirstVisiblePosition { get; private set; }
        public int Count => _adapter?.Count ?? 0;
        public int CheckedItemCount => Enumerable.Range(0, Count).Count(IsItemChecked);

        public virtual IListAdapter Adapter
        {
            get => _adapter;
            set
            {
                if (_adapter is BaseAdapter old) old.DataSetChanged -= Refresh;
                _adapter = value;
                if (_adapter is BaseAdapter added) added.DataSetChanged += Refresh;
                FirstVisiblePosition = 0;
                // As Android's setAdapter, a new list starts with no row checked.
                CheckedItemPositions.Clear();
                Refresh();
            }
        }

        public void SetMultiChoiceModeListener(IMultiChoiceModeListener listener) => _multiChoiceListener = listener;

        public void AddFooterView(View view)
        {
            _footers.Add(view);
            if (!_refreshing) Refresh();
        }

        public bool RemoveFooterView(View view)
        {
            bool removed = _footers.Remove(view);
            if (removed && !_refreshing) Refresh();
            return removed;
        }

        public void SetSelectionAfterHeaderView() => ScrollTo(0);

        public void InvalidateViews() => Refresh();

        public bool IsItemChecked(int position) => CheckedItemPositions.Get(position);

        public void ClearChoices()
        {
            CheckedItemPositions.Clear();
            UpdateCheckedViews();
        }

        public void SetItemChecked(int position, bool value)
        {
            if (ChoiceMode == ChoiceMode.None) return;
            if (ChoiceMode == ChoiceMode.MultipleModal && value && _actionMode == null)
                StartActionMode();
            if (ChoiceMode == ChoiceMode.Single && value) CheckedItemPositions.Clear();
            bool before = IsItemChecked(position);
            CheckedItemPositions.Put(position, value);
            UpdateCheckedViews();
            if (_actionMode != null && before != value) CheckedStateChanged(position, value);
        }

        private void CheckedStateChanged(int position, bool value)
        {
            _multiChoiceListener.OnItemCheckedStateChanged(_actionMode, position, _adapter.GetItemId(position), value);
            // With no row chosen the selection mode ends, as on Android.
            if (_actionMode != null && CheckedItemCount == 0) _actionMode.Finish();
        }

        private void StartActionMode()
        {
            // With no listener set, this stub skips the selection mode and still checks the row,
            // whereas Android's setItemChecked throws IllegalStateException when a multiple-modal
            // list has no choice mode callback.
            if (_multiChoiceListener == null) return;
            var activity = Context as Activity ?? throw new InvalidOperationException("a selection mode needs an activity");
            _actionMode = activity.StartActionMode(_multiChoiceListener);
            if (_actionMode != null)
                _actionMode.Finished += () => { _actionMode = null; ClearChoices(); };
        }

        /// <summary>Makes the row views of the rows on screen, from the adapter, recycling the old ones.</summary>
        internal virtual void Refresh()
        {
            if (_refreshing) return;
            _refreshing = true;
            try
            {
                var old = Children().ToList();
                RemoveAllViews();
                int count = RowCount;
                if (FirstVisiblePosition >= count) FirstVisiblePosition = Math.Max(0, count - VisibleRows);
                // The fixed VisibleRows setting decides how many row views are built in this stub,
                // while Android decides from the list's height and the heights of the rows.
                for (int i = 0, position = FirstVisiblePosition; i < VisibleRows && position < count; i++, position++)
                {
                    View row = RowView(position, i < old.Count && !_footers.Contains(old[i]) ? old[i] : null);
                    if (row is ICheckable checkable && ChoiceMode != ChoiceMode.None) checkable.Checked = IsItemChecked(position);
                    AddView(row);
                }
                foreach (View footer in _footers.ToList()) AddView(footer);
            }
            finally
            {
                _refreshing = false;
            }
        }

        internal virtual int RowCount => Count;

        internal virtual View RowView(int position, View convertView) => _adapter.GetView(position, convertView, this);

        private void UpdateCheckedViews()
        {
            for (int i = 0; i < ChildCount; i++)
                if (GetChildAt(i) is ICheckable checkable && !_footers.Contains(GetChildAt(i)))
                    checkable.Checked = IsItemChecked(FirstVisiblePosition + i);
        }

        internal void ScrollTo(int position)
        {
            if (position >= FirstVisiblePosition && position < FirstVisiblePosition + VisibleRows) return;
            FirstVisiblePosition = Math.Max(0, Math.Min(position, RowCount - VisibleRows));
            Refresh();
        }

        internal View RowOnScreen(int position)
        {
            if (position < 0 || position >= RowCount) throw new ArgumentOutOfRangeException(nameof(position), "the list has " + RowCount + " rows");
            ScrollTo(position);
            return GetChildAt(position - FirstVisiblePosition);
        }

        /// <summary>A person taps a row: in a multi-choice list this toggles its check, else the list reports the click.</summary>
        internal virtual void PerformItemClickByUser(int position)
        {
            View row = RowOnScreen(position);
            long id = _adapter.GetItemId(position);
            if (ChoiceMode == ChoiceMode.Multiple || (ChoiceMode == ChoiceMode.MultipleModal && _actionMode != null))
            {
                bool value = !IsItemChecked(position);
                CheckedItemPositions.Put(position, value);
                UpdateCheckedViews();
                if (_actionMode != null)
                {
                    CheckedStateChanged(position, value);
                    return;
                }
            }
            else if (ChoiceMode == ChoiceMode.Single)
            {
                CheckedItemPositions.Clear();
                CheckedItemPositions.Put(position, true);
                UpdateCheckedViews();
            }
            RaiseItemClick(row, position, id);
        }

        /// <summary>A person long-presses a row: a multi-choice-modal list starts its selection mode with the row chosen.</summary>
        internal void PerformItemLongClickByUser(int position)
        {
            View row = RowOnScreen(position);
            if (ChoiceMode == ChoiceMode.MultipleModal)
            {
                if (_actionMode == null) SetItemChecked(position, true);
                return;
            }
            RaiseItemLongClick(row, position, _adapter.GetItemId(position));
        }
    }

    public class ListView : AbsListView
    {
        public ListView(Context context) : base(context, null) { }
        public ListView(Context context, IAttributeSet attrs) : base(context, attrs) { }
    }

    public class GridView : AbsListView
    {
        public GridView(Context context) : base(context, null) { }
        public GridView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public const int AutoFit = -1;

        /// <summary>Columns; AutoFit places as many as fit (three on this host's screen).</summary>
        public int NumColumns { get; set; } = 1;
    }

    public class ExpandableListView : ListView
    {
        private IExpandableListAdapter _groups;
        private readonly SortedSet<int> _expanded = new SortedSet<int>();

        public ExpandableListView(Context context) : base(context) { }
        public ExpandableListView(Context context, IAttributeSet attrs) : base(context, attrs) { }

        public class GroupExpandEventArgs : EventArgs
        {
            public GroupExpandEventArgs(int groupPosition) { GroupPosition = groupPosition; }
            public int GroupPosition { get; }
        }

        public class ChildClickEventArgs : EventArgs
        {
            public ChildClickEventArgs(ExpandableListView parent, View clickedView, int groupPosition, int childPosition, long id)
            {
                Parent = parent; ClickedView = clickedView; GroupPosition = groupPosition; ChildPosition = childPosition; Id = id;
            }
            public ExpandableListView Parent { get; }
            public View ClickedView { get; }
            public int GroupPosition { get; }
            public int ChildPosition { get; }
            public long Id { get; }
            public bool Handled { get; set; } = true;
        }

        public event EventHandler<GroupExpandEventArgs> GroupExpand;
        public event EventHandler<ChildClickEventArgs> ChildClick;

        public void SetAdapter(IExpandableListAdapter adapter)
        {
            if (_groups is BaseExpandableListAdapter old) old.DataSetChanged -= Refresh;
            _groups = adapter;
            if (_groups is BaseExpandableListAdapter added) added.DataSetChanged += Refresh;
            Refresh();
        }

        public bool ExpandGroup(int groupPosition)
        {
            if (!_expanded.Add(groupPosition)) return false;
            GroupExpand?.Invoke(this, new GroupExpandEventArgs(groupPosition));
            Refresh();
            return true;
        }

        public bool CollapseGroup(int groupPosition)
        {
            if (!_expanded.Remove(groupPosition)) return false;
            Refresh();
            return true;
        }

        public void SetSelectedGroup(int groupPosition) => ScrollTo(Flat().FindIndex(r => r.Group == groupPosition && r.Child < 0));

        /// <summary>The rows on screen: each group, followed by its children when it is expanded.</summary>
        private List<(int Group, int Child)> Flat()
        {
            var rows = new List<(int, int)>();
            for (int g = 0; _groups != null && g < _groups.GroupCount; g++)
            {
                rows.Add((g, -1));
                if (_expanded.Contains(g))
                    for (int c = 0; c < _groups.GetChildrenCount(g); c++) rows.Add((g, c));
            }
            return rows;
        }

        internal override int RowCount => Flat().Count;

        internal override View RowView(int position, View convertView)
        {
            var (group, child) = Flat()[position];
            return child < 0
                ? _groups.GetGroupView(group, _expanded.Contains(group), null, this)
                : _groups.GetChildView(group, child, child == _groups.GetChildrenCount(group) - 1, null, this);
        }

        /// <summary>A person taps a group (it expands or collapses) or a child (the list reports the click).</summary>
        internal override void PerformItemClickByUser(int position)
        {
            View row = RowOnScreen(position);
            var (group, child) = Flat()[position];
            if (child < 0)
            {
                if (!CollapseGroup(group)) ExpandGroup(group);
                return;
            }
            ChildClick?.Invoke(this, new ChildClickEventArgs(this, row, group, child, _groups.GetChildId(group, child)));
        }

        internal void PerformChildClickByUser(int group, int child)
        {
            if (!_expanded.Contains(group)) ExpandGroup(group);
            PerformItemClickByUser(Flat().IndexOf((group, child)));
        }
    }
}
