/*
 * Renders a read-only two-column table that describes whatever object is passed in Obj, using
 * reflection. The rows come first from its public properties, flattened by GetPropertyValues, and
 * then from parameterless public instance methods declared on its type that return bool, then int.
 * Each of those methods is invoked on every render and its result is shown. Row names are prefixed
 * with the object's ToString text and a dot. A null Obj renders nothing.
 */
using Core;
using Core.Database;
using Game;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Rendering;
using System.Reflection;
using static Frontend.Pages.TableOfComponent;

namespace Frontend.Pages;

public class TableOfComponent : ComponentBase
{
  [Parameter] public object? Obj { get; set; }

  /// <summary>
  /// One table row: a display name and a value already converted to text.
  /// </summary>
  public class ObjectField
  {
    public string Name { get; init; } = string.Empty;
    public string Value { get; init; } = string.Empty;
  }

  protected override void BuildRenderTree(RenderTreeBuilder __builder)
  {
    if (Obj == null)
      return;

    __builder.OpenElement(0, "table");
    __builder.AddAttribute(1, "class", "table table-bordered");
    __builder.OpenElement(2, "tbody");

    foreach (ObjectField field in GetPropertyValues(Obj))
    {
      __builder.OpenElement(3, "tr");
      __builder.OpenElement(4, "td");
      __builder.AddContent(5, field.Name);
      __builder.CloseElement();
      __builder.AddMarkupContent(6, "\r\n                    ");
      __builder.OpenElement(7, "td");
      __builder.OpenElement(8, "input");
      __builder.AddAttribute(9, "value", field.Value);
      __builder.AddAttribute(10, "class", "form-control");
      __builder.AddAttribute(11, "Disabled", "true");
      __builder.CloseElement();
      __builder.CloseElement();
      __builder.CloseElement();
    }

    // Public bool and int property getters declared on the type also match this filter, so those
    // properties appear again here under names such as "get_X".
    foreach (ObjectField field in GetFunctionValues(Obj, typeof(bool)))
    {
      __builder.OpenElement(12, "tr");
      __builder.OpenElement(13, "td");
      __builder.AddContent(14, field.Name);
      __builder.CloseElement();
      __builder.AddMarkupContent(15, "\r\n                    ");
      __builder.OpenElement(16, "td");
      __builder.OpenElement(17, "input");
      __builder.AddAttribute(18, "value", field.Value);
      __builder.AddAttribute(19, "class", "form-control");
      __builder.AddAttribute(20, "Disabled", "true");
      __builder.CloseElement();
      __builder.CloseElement();
      __builder.CloseElement();
    }

    foreach (ObjectField field in GetFunctionValues(Obj, typeof(int)))
    {
      __builder.OpenElement(21, "tr");
      __builder.OpenElement(22, "td");
      __builder.AddContent(23, field.Name);
      __builder.CloseElement();
      __builder.AddMarkupContent(24, "\r\n                    ");
      __builder.OpenElement(25, "td");
      __builder.OpenElement(26, "input");
      __builder.AddAttribute(27, "value", field.Value);
      __builder.AddAttribute(28, "class", "form-control");
      __builder.AddAttribute(29, "Disabled", "true");
      __builder.CloseElement();
      __builder.CloseElement();
      __builder.CloseElement();
    }

    __builder.CloseElement();
    __builder.CloseElement();
  }

  /// <summary>
  /// Flattens the object's public properties into rows; properties with index parameters and
  /// properties whose value is null are skipped. A property type that matches none of the branches
  /// below produces no row at all.
  /// </summary>
  private static List<ObjectField> GetPropertyValues(object obj)
  {
    List<ObjectField> result = [];
    string prefix = $"{obj}";
    if (prefix.Length > 0) prefix += ".";

    PropertyInfo[] properties = obj.GetType().GetProperties();
    foreach (PropertyInfo info in properties)
    {
      if (info.GetIndexParameters().Length > 0)
        continue;

      object? value = info.GetValue(obj, null);
      if (value == null)
        continue;

      // Primitive array elements get the property name plus index with no separator, e.g.
      // "Player.Costs0". Other non-null elements are expanded recursively, taking their own
      // ToString text as the prefix.
      if (info.PropertyType.IsArray && info.PropertyType != typeof(ActionBarCost[]))
      {
        if (value is System.Collections.IList collection)
        {
          for (int i = 0; i < collection.Count; i++)
          {
            if (collection[i] != null && collection[i].GetType().IsPrimitive)
            {
              result.Add(new ObjectField
              {
                Name = $"{prefix}{info.Name}{i}",
                Value = $"{collection[i]}"
              });
            }
            else if (collection[i] != null)
            {
              var elementFields = GetPropertyValues(collection[i]);
              if (elementFields != null && elementFields.Count > 0)
                result.AddRange(elementFields);
            }
          }
        }
      }
      else if (info.PropertyType == typeof(ActionBarCost[]))
      {
        if (value is ActionBarCost[] collection)
        {
          // Walks the cost array in groups of COSTS_PER_SLOT, one group per action slot, and the
          // slot number is i / COSTS_PER_SLOT + 1. For example, i = 2 * COSTS_PER_SLOT looks up
          // slot 3. If no key binding is found for a slot, "?" is shown.
          for (int i = 0; i < collection.Length; i += ActionBarCostReader.COSTS_PER_SLOT)
          {
            var binding = KeyBindingDefaults.GetBySlot((i / ActionBarCostReader.COSTS_PER_SLOT) + 1);
            string bar = binding.HasValue ? binding.Value.KeyName ?? "?" : "?";
            // Both the index and the bar key name are right-aligned to width 2 so that rows line
            // up.
            string desc = $"[idx:{i,2} | bar:{bar,2}]";
            string values = string.Empty;

            for (int k = i; k < i + ActionBarCostReader.COSTS_PER_SLOT; k++)
            {
              var cost = collection[k];
              // Costs equal to DefaultCost are left out; a slot whose costs are all default gets
              // no row at all.
              if (cost.Equals(ActionBarCostReader.DefaultCost))
                continue;
              values += $"{(values.Length > 0 ? " | " : "")}{cost.Cost} {cost.PowerType}";
            }

            if (!string.IsNullOrEmpty(values))
              result.Add(new ObjectField { Name = desc, Value = values });
          }
        }
      }
      else if (info.PropertyType.IsGenericType)
      {
        // Only an exact HashSet<int> is listed; other generic property types are skipped.
        if (value.GetType() == typeof(HashSet<int>))
        {
          var set = value as HashSet<int>;
          if (set != null)
          {
            // Positions follow the set's enumeration order, not any sorted order.
            int position = 0;
            foreach (var item in set)
            {
              result.Add(new ObjectField
              {
                Name = $"    {prefix}{info.Name}[{position}]",
                Value = $"{item}"
              });
              position++;
            }
          }
        }
      }
      else if (info.PropertyType.IsPrimitive || info.PropertyType.IsEnum || value.GetType() == typeof(string))
      {
        result.Add(new ObjectField
        {
          Name = prefix + info.Name,
          Value = $"{value}"
        });
      }
      else if (value is RecordInt recordInt)
      {
        result.Add(new ObjectField
        {
          Name = prefix + info.Name,
          Value = recordInt.Value.ToString()
        });
      }
      else if (value is AuraCount count)
      {
        result.Add(new ObjectField
        {
          Name = prefix + info.Name,
          Value = count.ToString()
        });
      }
    }
    return result;
  }

  /// <summary>
  /// DeclaredOnly excludes inherited methods, including the ToString override from object. The
  /// return type must match t exactly. An exception thrown by an invoked method reaches the caller
  /// wrapped in a TargetInvocationException.
  /// </summary>
  private static List<ObjectField> GetFunctionValues(object obj, Type t)
  {
    List<ObjectField> result = [];
    string prefix = $"{obj}";
    if (prefix.Length > 0) prefix += ".";

    var methods = obj.GetType().GetMethods(
            BindingFlags.Instance |
            BindingFlags.Public |
            BindingFlags.DeclaredOnly);

    foreach (var method in methods)
    {
      if (method.ReturnType == t && method.GetParameters().Length == 0)
        result.Add(new ObjectField
        {
          Name = prefix + method.Name,
          Value = $"{method.Invoke(obj, null)}"
        });
    }

    return result;
  }
}
