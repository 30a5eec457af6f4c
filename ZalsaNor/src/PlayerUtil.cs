/*
 * Reflection helpers that call a method, read a property or set a property on an object by name,
 * passing the given arguments through Type.InvokeMember and returning its result.
 */
using System.Dynamic;
using System.Reflection;
using System.Windows;
using Newtonsoft.Json;
using CalbeFen;
using CalbeFen.WindowsAPI.DllImport;
using CalbeFen.Helper;
using static CalbeFen.Logger;
using CalbeFen.WindowsAPI.Struct;
using ZalsaNor;
using ZalsaNor.Finder;
using ZalsaNor.Model;
using CalbeFen.Contract;
using ZalsaNor.Ocr;
using ZalsaNor.Segmentation;

namespace ZalsaNor
{
    public class PlayerUtil
    {
        // to invoke the method
        public static object InvokeMethod<T>(T obj, string methodName, object[] methodParams = null) where T : class
        {
            // Members are looked up on the type parameter T, not on obj's runtime type. An unknown
            // name throws a missing-member exception, and exceptions thrown inside the target
            // arrive wrapped in TargetInvocationException.
            var type = typeof(T);
            return type.InvokeMember(methodName, BindingFlags.InvokeMethod, null, obj, methodParams);
        }

        //to get property of an object
        public static object GetProperty<T>(T obj, string propertyName, object[] propertyParams = null) where T : class
        {
            var type = typeof(T);
            return type.InvokeMember(propertyName, BindingFlags.GetProperty, null, obj, propertyParams);
        }

        //to set property of an object
        public static object SetProperty<T>(T obj, string propertyName, object[] propertyParams = null) where T : class
        {
            var type = typeof(T);
            return type.InvokeMember(propertyName, BindingFlags.SetProperty, null, obj, propertyParams);
        }
    }
}
