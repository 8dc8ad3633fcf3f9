/*
 * Declares an empty public class named with the escaped keyword await.
 */
using System;

namespace messageWindow
{
    public class @await
    {
    }
}
