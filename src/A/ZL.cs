/*
 * Looks up a type and a constructor by token, then emits a void DynamicMethod that runs the
 * constructor on a location passed by reference, without allocating a new object. A delegate of
 * type t over that method is placed in each static non-public field of the looked-up type. A
 * failure for one field leaves that field unchanged.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace A {
    internal class ZL {
        #region f
        private static ModuleHandle module;
        static ZL() {
            if (Type.GetTypeFromHandle(QJ.B()) != null)
                module = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
        }
        #endregion
        
        public static void B(int typeToken, int methodToken, int declaringTypeToken) {
            Type t;
            ConstructorInfo c;
            
            try {
                t = Type.GetTypeFromHandle(module.ResolveTypeHandle(typeToken));
                c = ((ConstructorInfo)(declaringTypeToken == 16777215 ? MethodInfo.GetMethodFromHandle(module.ResolveMethodHandle(methodToken)) : MethodInfo.GetMethodFromHandle(module.ResolveMethodHandle(methodToken), module.ResolveTypeHandle(declaringTypeToken))));
            } catch (Exception) { throw; }
            
            foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetField)) {
                try {
                    ParameterInfo[] p = c.GetParameters();
                    int argSize = p.Length + 1;
                    Type[] args = new Type[argSize];
                    // The first parameter is a by-ref of the declaring type: the storage the
                    // constructor initialises in place.
                    args[0] = c.DeclaringType.MakeByRefType();

                    for (int i = 1; i < argSize; i++)
                        args[i] = p[i - 1].ParameterType;

                    // A null return type makes the dynamic method return void.
                    DynamicMethod d = new DynamicMethod(string.Empty, null, args, t, true);

                    ILGenerator ilg = d.GetILGenerator();
                    // argSize is always at least 1 here, so Ldarg_0 (the target reference) is
                    // always loaded.
                    if (argSize > 0)
                        ilg.Emit(OpCodes.Ldarg_0);

                    if (argSize > 1)
                        ilg.Emit(OpCodes.Ldarg_1);

                    if (argSize > 2)
                        ilg.Emit(OpCodes.Ldarg_2);

                    if (argSize > 3)
                        ilg.Emit(OpCodes.Ldarg_3);

                    if (argSize > 4)
                        for (int i = 4; i < argSize; i++)
                            ilg.Emit(OpCodes.Ldarg_S, i);

                    // Call instead of Newobj runs the constructor on the address in argument 0, so
                    // nothing is allocated.
                    ilg.Emit(OpCodes.Call, c);
                    ilg.Emit(OpCodes.Ret);
                    Delegate i1 = d.CreateDelegate(t);
                    f.SetValue(null, i1);
                }
                catch (Exception) {  }
            }
        }
    }
}
