/*
 * Looks up a type and a constructor by metadata token, then builds a DynamicMethod that forwards
 * its arguments to that constructor with Newobj and returns the new object. A delegate of type t
 * over that method is stored in each static non-public field of the looked-up type. Errors from
 * the token lookup propagate, but errors for a single field are swallowed.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace A {
    internal class XL {
        #region f
        private static ModuleHandle module;

        static XL() {
            if (Type.GetTypeFromHandle(QJ.B()) != null)
                module = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
        }
        #endregion

        public static void B(int typeToken, int methodToken, int declaringTypeToken) {
            Type t;
            ConstructorInfo c;

            try {
                t = Type.GetTypeFromHandle(module.ResolveTypeHandle(typeToken));
                // The cast to ConstructorInfo throws if the token names an ordinary method, and
                // the catch rethrows that error.
                c = ((ConstructorInfo)(declaringTypeToken == 16777215 ? MethodInfo.GetMethodFromHandle(module.ResolveMethodHandle(methodToken)) : MethodInfo.GetMethodFromHandle(module.ResolveMethodHandle(methodToken), module.ResolveTypeHandle(declaringTypeToken))));
            } catch (Exception) { throw; }

            foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetField)) {
                try {
                    ParameterInfo[] p = c.GetParameters();
                    // No receiver is needed to create an object, so the emitted parameters match
                    // the constructor's parameters one to one.
                    int argSize = p.Length;
                    Type[] args = new Type[argSize];

                    for (int i = 0; i < argSize; i++)
                        args[i] = p[i].ParameterType;

                    DynamicMethod d = new DynamicMethod(string.Empty, (c.DeclaringType), args, t, true);

                    ILGenerator ilg = d.GetILGenerator();
                    // Example: a parameterless constructor has argSize 0, so the body is just
                    // Newobj followed by Ret.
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


                    // Newobj allocates the object, runs the constructor with the loaded arguments
                    // and leaves the result on the stack for Ret.
                    ilg.Emit(OpCodes.Newobj, c);
                    ilg.Emit(OpCodes.Ret);
                    Delegate i1 = d.CreateDelegate(t);
                    f.SetValue(null, i1);
                }
                catch (Exception) {
                }
            }
        }
    }
}
