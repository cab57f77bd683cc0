/*
 * Declares the callback signature that receives an event's type, time, action and local flag.
 */
using System;

namespace QUANOFEN
{
    public delegate void AddEventCallback(string type, DateTime time, string action, bool local);
}
