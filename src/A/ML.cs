/*
 * Looks up a type and a method by metadata token in the executing assembly's first module, then
 * fills each static non-public field of that type with a delegate that calls the method. A static
 * method is bound directly to the field's delegate type. An instance method gets a DynamicMethod
 * that takes the instance as its first argument, loads every argument in order and calls the
 * target. S uses the module handle that the static constructor sets.
 */
using System;
using System.Reflection;
using System.Reflection.Emit;

namespace A {
    class ML {
        #region f
        static ModuleHandle module;
        static ML() {
            // The module handle is assigned only when this lookup gives a non-null type, so S
            // depends on that outcome.
            if(Type.GetTypeFromHandle(QJ.B()) !=null)
                module = Assembly.GetExecutingAssembly().GetModules()[0].ModuleHandle;
        }
        #endregion
        public ML(){
        }
        
        public static void S(int typeToken, int methodToken, int declaringTypeToken) {
            Type t;
            MethodInfo m;

            try {
                t = Type.GetTypeFromHandle(module.ResolveTypeHandle(typeToken));
                // When declaringTypeToken is 16777215, the method is resolved without a
                // declaring-type context; any other value resolves that type and passes it along.
                m = ((MethodInfo)(declaringTypeToken == 16777215 ? MethodInfo.GetMethodFromHandle(module.ResolveMethodHandle(methodToken)) : MethodInfo.GetMethodFromHandle(module.ResolveMethodHandle(methodToken), module.ResolveTypeHandle(declaringTypeToken))));
            } catch (Exception) { throw ; }
            
            // A failure on one field is caught below, so that field keeps its old value and the
            // loop moves on.
            foreach (FieldInfo f in t.GetFields(BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.GetField)) {
                try {
                    Delegate d;
                    if (m.IsStatic)
                        d = Delegate.CreateDelegate((f.FieldType), m);
                    else {
                        ParameterInfo[] p = m.GetParameters();
                        int argSize = p.Length + 1;
                        Type[] args = new Type[argSize];

                        // Instance methods of structs take their receiver by reference, so the
                        // first parameter becomes a by-ref of the declaring type.
                        if (m.DeclaringType.IsValueType)
                            args[0] = m.DeclaringType.MakeByRefType();
                        else
                            args[0] = Type.GetTypeFromHandle(CJ.B());

                        for (int i=1; i<argSize; i++)
                            args[i] = p[i-1].ParameterType;

                        // Owner t with skipVisibility true lets the emitted body call non-public
                        // targets.
                        DynamicMethod g = new DynamicMethod(string.Empty, (m.ReturnType), args, t, true);

                        ILGenerator ilg = g.GetILGenerator();

                        // Example: a method with two parameters gives argSize 3, which emits
                        // Ldarg_0, Ldarg_1 and Ldarg_2; only indices from 4 upward use Ldarg_S.
                        ilg.Emit(OpCodes.Ldarg_0);
                        if (argSize>1)
                            ilg.Emit(OpCodes.Ldarg_1);

                        if (argSize>2)
                            ilg.Emit(OpCodes.Ldarg_2);

                        if (argSize>3)
                            ilg.Emit(OpCodes.Ldarg_3);

                        if (argSize>4)
                            for (int i = 4; i < argSize; i++)
                                ilg.Emit(OpCodes.Ldarg_S, i);


                        // The field's FamilyOrAssembly flag decides between virtual dispatch
                        // (Callvirt) and a direct Call.
                        ilg.Emit(f.IsFamilyOrAssembly ? OpCodes.Callvirt : OpCodes.Call, m);
                        ilg.Emit(OpCodes.Ret);
                        d = g.CreateDelegate(t);
                    }
                    f.SetValue(null, d);
                }
                catch (Exception) {
                }
            }
        }
    }
}
