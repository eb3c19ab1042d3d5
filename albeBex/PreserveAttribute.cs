/*
 * Marker attribute with no members; SingletonObject is tagged with it.
 */
using System;

namespace albeBex
{
    public class PreserveAttribute : Attribute
    {
    }
}
