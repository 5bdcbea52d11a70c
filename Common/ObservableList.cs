/*
 * A plain List<T> subclass that adds no members or change notifications.
 */
using System.Collections.Generic;

namespace Common
{
    public class ObservableList<T> : List<T>
    {
    }
}
