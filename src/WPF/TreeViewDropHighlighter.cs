/*
 * Marks the TreeViewItem under a drag with a read-only attached int? property that is non-null
 * only while a drop is allowed. Its value is 0 when the pointer is more than 10 units below the
 * item's top and 1 otherwise. Class handlers on the preview drag and drop events of every
 * TreeViewItem update shared static state, then invalidate the property on the old and new item.
 * The coerce callback recomputes each value from that state. Drag events also expand or collapse
 * items with children, but not within half a second after a drag leave.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows;
using System.Data;

namespace wellevia.WPF
{
  public static class TreeViewDropHighlighter
  {
    /// <summary>
    /// Null default plus a coerce callback means each invalidation recomputes the value from the
    /// static fields.
    /// </summary>
    static TreeViewDropHighlighter()
    {
      // Register Attached Dependency Propeties
      IsPossibleDropTargetKey =
          DependencyProperty.RegisterAttachedReadOnly("IsPossibleDropTarget", typeof(int?), typeof(TreeViewDropHighlighter),
          new FrameworkPropertyMetadata(null,
              new CoerceValueCallback(CalculateIsPossibleDropTarget)));

      IsPossibleDropTargetProperty =
            IsPossibleDropTargetKey.DependencyProperty;

      _currentItem = null;


      // Register Class Handlers
      EventManager.RegisterClassHandler(typeof(TreeViewItem),
          TreeViewItem.PreviewDragEnterEvent, new DragEventHandler(OnDragEvent), true);

      // Passing true runs the handlers even when another handler has already marked the event
      // handled; enter and over share OnDragEvent so the level follows the pointer.
      EventManager.RegisterClassHandler(typeof(TreeViewItem),
          TreeViewItem.PreviewDragLeaveEvent, new DragEventHandler(OnDragLeave), true);

      EventManager.RegisterClassHandler(typeof(TreeViewItem),
          TreeViewItem.PreviewDragOverEvent, new DragEventHandler(OnDragEvent), true);

      EventManager.RegisterClassHandler(typeof(TreeViewItem),
          TreeViewItem.PreviewDropEvent, new DragEventHandler(OnDragDrop), true);
    }

    // Getter
    public static int? GetIsPossibleDropTarget(DependencyObject obj)
    {
      // Null means the item is not highlighted.
      return (int?)obj.GetValue(IsPossibleDropTargetProperty);
    }

    private static object CalculateIsPossibleDropTarget(DependencyObject d, object value)
    {
      // If (d) is the current drag over item,
      // and a drop is possible, return the drop level.
      // Otherwise, return null

      if (d == _currentItem && _dropPossible)
      {
        // Here the level is 0 or 1, since -1 is only left in place when no drop is possible.
        return _dropLevel;
      }
      else
      {
        return null;
      }
    }

    private static readonly DependencyPropertyKey IsPossibleDropTargetKey;
    public static readonly DependencyProperty IsPossibleDropTargetProperty;

    private static TreeViewItem _currentItem;
    private static bool _dropPossible;
    private static int? _dropLevel;
    /// <summary>
    /// Starts at DateTime.MinValue, so the first drag passes the half-second gate.
    /// </summary>
    private static DateTime _lastDragLeaveTime;

    private static void OnDragEvent(object sender, DragEventArgs args)
    {
      lock (IsPossibleDropTargetProperty)
      {
        _dropPossible = false;
        _dropLevel = -1;

        if (_currentItem != null)
        {
          TreeViewItem invalidItem = _currentItem;
          _currentItem = null;
          // _currentItem is cleared before invalidating, so the old item's coerce returns null.
          invalidItem.InvalidateProperty(IsPossibleDropTargetProperty);
        }

        if (args.Effects != DragDropEffects.None)
        {
          // drop is possible, so mark the current TraceViewItem

          _dropPossible = true;

          // Position is relative to the item's top, e.g. Y 4 gives level 1, Y 25 gives level 0.
          if (args.GetPosition((TreeViewItem)sender).Y > 10)
          {
            _dropLevel = 0;
          }
          else
          {
            _dropLevel = 1;
          }
        }

        if (sender is TreeViewItem)
        {
          _currentItem = (TreeViewItem)sender;
          _currentItem.InvalidateProperty(IsPossibleDropTargetProperty);

          TimeSpan ts = System.DateTime.Now.Subtract(_lastDragLeaveTime);
          // Expansion changes wait until half a second has passed since the last drag leave.
          if (ts.TotalSeconds > 0.5)
          {
            if (_currentItem.HasItems)
            {
              if (_currentItem.IsSelected)
              {
                // A selected item expands unless the dragged data is a List of Shortcut.
                if (!args.Data.GetDataPresent(typeof(List<wellevia.Data.Shortcut>)))
                {
                  _currentItem.IsExpanded = true;
                }
              }
              else if (_dropLevel == 0)
              {
                _currentItem.IsExpanded = true;
              }
              else
              {
                // An unselected item is collapsed when the pointer is near its top.
                _currentItem.IsExpanded = false;
              }
            }
          }
        }
      }
    }

    private static void OnDragLeave(object sender, DragEventArgs args)
    {
      lock (IsPossibleDropTargetProperty)
      {
        _dropPossible = false;

        if (_currentItem != null)
        {
          TreeViewItem invalidItem = _currentItem;
          _currentItem = null;
          invalidItem.InvalidateProperty(IsPossibleDropTargetProperty);
        }

        if (sender is TreeViewItem)
        {
          // The left item stays current, but with _dropPossible false it coerces to null.
          _currentItem = (TreeViewItem)sender;
          _currentItem.InvalidateProperty(IsPossibleDropTargetProperty);
          // Timestamp read by the half-second gate in OnDragEvent.
          _lastDragLeaveTime = System.DateTime.Now;
        }
      }
    }

    private static void OnDragDrop(object sender, DragEventArgs args)
    {
      lock (IsPossibleDropTargetProperty)
      {
        _dropPossible = false;

        if (_currentItem != null)
        {
          // _currentItem is kept, but the cleared flag makes its value null.
          _currentItem.InvalidateProperty(IsPossibleDropTargetProperty);
        }

        if (sender is TreeViewItem)
        {
          ((TreeViewItem)sender).InvalidateProperty(IsPossibleDropTargetProperty);
        }
      }
    }

  }
}
