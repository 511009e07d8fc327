/*
 * Declares one method returning a runtime Type, with both interface and method hidden from editor
 * completion listings.
 */
using System;
using System.Windows;


namespace Reflection
{
    [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
    interface ITypeProvider
    {
        [System.ComponentModel.EditorBrowsable(System.ComponentModel.EditorBrowsableState.Never)]
        Type GetObjectType();
    }
}
