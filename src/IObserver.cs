using System;

namespace RemotableObjects
{
///<summary> 
/// Abstract Observer.
///</summary>
public interface IObserver
    {
///<summary> 
/// The update method.
///</summary>
       void Notify(string text);
     }
}
