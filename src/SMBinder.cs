/*
 * Matches script call arguments to .NET delegates, constructors and methods through reflection.
 * For generic targets, leading arguments must be script functions whose names resolve to types.
 * Those arguments close the generic definition, and the rest are then matched to parameters.
 * Candidates are tried in two passes. The first pass accepts only exact runtime types. The second
 * lets Interop.ChangeType convert each value. The first candidate that converts wins, and the
 * converted array replaces the caller's args. Delegates are built as compiled expression trees
 * that box their arguments and forward them to an SMFunction.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Linq.Expressions;

namespace smnetjs
{
	static class SMBinder
	{
		public static Delegate BindToDelegate(SMScript script, Type delegateType, params object[] args)
		{
			object result = null;

			// An open generic delegate takes its type arguments from the leading args. Exactly one
			// argument must be left over, and it becomes the function to bind.
			if (delegateType.IsGenericTypeDefinition)
			{
				Type[] gargs = delegateType.GetGenericArguments();
				if ((args = GetGenericArguments(script, ref gargs, args)) != null && args.Length == 1)
				{
					result = args[0];
					if (Interop.ChangeType(script, ref result, typeof(SMFunction)) == false)
					{
						return null;
					}
					delegateType = delegateType.MakeGenericType(gargs);
				}
				else
				{
					return null;
				}
			}
			else
			{
				if (args.Length != 1)
				{
					return null;
				}
				result = args[0];
				if (Interop.ChangeType(script, ref result, typeof(SMFunction)) == false)
				{
					return null;
				}
			}
			return BindToDelegate(script, delegateType, (SMFunction)result);
		}

		private static Delegate BindToDelegate(SMScript script, Type delegateType, SMFunction func)
		{
			// Abstract delegate types such as System.Delegate cannot be instantiated as a lambda,
			// so binding fails.
			if (delegateType.IsAbstract)
			{
				return null;
			}

			MethodInfo delegateInvoke = delegateType.GetMethod("Invoke");
			MethodInfo funcInvoke = func.GetType().GetMethod("Invoke", BindingFlags.Public | BindingFlags.Instance);
			MethodInfo changeType = typeof(Interop).GetMethod("ChangeType");

			// CreateArguments returns an array, so enumerating it twice yields the same
			// ParameterExpression objects. The body and the lambda signature must share them for
			// the body to read the real arguments.
			IEnumerable<ParameterExpression> parameters = CreateArguments(delegateInvoke.GetParameters());

			ConstantExpression constFunc = Expression.Constant(func);
			ParameterExpression argsArray = Expression.Parameter(typeof(object[]), "args");
			ParameterExpression objRet = Expression.Parameter(typeof(object), "retval");
			ParameterExpression success = Expression.Parameter(typeof(bool), "success");

			LambdaExpression lambda;

			if (delegateInvoke.ReturnType == typeof(void))
			{
				// A void delegate just boxes every argument into an object array and discards
				// whatever the function returns.
				lambda = Expression.Lambda(delegateType, Expression.Block(new ParameterExpression[] { argsArray }, new Expression[]
						{
							Expression.Assign(argsArray, Expression.NewArrayInit(typeof(object), parameters.Select(SelectArguments))),
							Expression.Call(constFunc, funcInvoke, new Expression[]
							{
							  argsArray
							})
						}), parameters);
			}
			else
			{
				// For a typed return, ChangeType converts retval through its ref parameter. If
				// conversion fails, the delegate returns default of the return type instead of
				// throwing.
				lambda = Expression.Lambda(delegateType, Expression.Block(new ParameterExpression[]
						  {
						  argsArray,
						  objRet,
						  success,
						  }, new Expression[]
					{
						// create the script arguments
						Expression.Assign(argsArray, Expression.NewArrayInit(typeof(object), parameters.Select(SelectArguments))),

						// call the script function
						Expression.Assign(objRet, Expression.Call(constFunc, funcInvoke, new Expression[] { argsArray })),
						// code to try to convert to the res type
						Expression.Assign(success, Expression.Call(changeType, Expression.Constant(script), objRet, Expression.Constant(delegateInvoke.ReturnType))),
						// couldn't convert the bound type to the res type.
						// so now we will return the default type.
						Expression.IfThen(Expression.IsFalse(success), Expression.Assign(objRet, Expression.Convert(Expression.Default(delegateInvoke.ReturnType), typeof(object)))),
						// convert to the return type
						Expression.Convert(objRet, delegateInvoke.ReturnType)
					}), parameters);
			}
			return lambda.Compile();
		}


		public static ConstructorInfo BindToConstructor(SMScript script, SMPrototype proto, ref object[] args)
		{
			// For generic prototypes, the leading type-name arguments are stripped first, and the
			// constructors are reflected on the closed type.
			if (proto.type.IsGenericType == false)
			{
				return BindToConstructor(script, proto.constructors, ref args);
			}

			var gargs = proto.type.GetGenericArguments();
			args = GetGenericArguments(script, ref gargs, args);

			if (args == null)
			{
				return null;
			}

			return BindToConstructor(script, proto.ReflectGenericConstructors(gargs), ref args);
		}
		private static ConstructorInfo BindToConstructor(SMScript script, List<SMConstructorInfo> ctors, ref object[] args)
		{
			object[] result = null;
			// Pass 0 requires exact argument types, and pass 1 allows conversions. An exact
			// overload therefore beats an earlier one that would need conversion.
			for (int c = 0; c < 2; ++c)
			{
				for (int j = 0; j < ctors.Count; ++j)
				{
					var pair = ctors[j];
					ConstructorInfo constructor = pair.Method;
					result = ConvertArguments(script, constructor, pair.Attribute, args, c == 0);

					if (result != null)
					{
						args = result;
						return constructor;
					}
				}
			}
			return null;
		}

		public static MethodInfo BindToMethod(SMScript script, SMPrototype proto, SMInstance instance, String name, ref object[] args)
		{
			MethodInfo method = null;

			// Static classes, detected as abstract and sealed, only have static functions. A
			// generic prototype with no instance binds nothing and returns null.
			if (TypeInfo.IsStatic(proto.type))
			{
				method = BindToMethod(script, proto.sfunctions[name], ref args);
			}
			else if (proto.type.IsGenericType == false)
			{
				method = BindToMethod(script, proto.functions[name], ref args);

				if (method == null)
				{
					// we will check the static functions too, in case we are searching for an extension method, provided by an extension class.
					method = BindToMethod(script, proto.sfunctions[name], ref args);
				}
			}
			else if (instance != null)
			{
				// Instance methods of a generic type are reflected on the type arguments of the
				// actual instance object.
				var type_args = instance.instance.GetType().GetGenericArguments();

				method = BindToMethod(script, proto.ReflectGenericFunctions(type_args, false)[name], ref args);

				if (method == null)
				{
					// we will check the static functions too, in case we are searching for an extension method, provided by an extension class.
					method = BindToMethod(script, proto.ReflectGenericFunctions(type_args, true)[name], ref args);
				}
			}

			return method;
		}

		/// <summary>
		/// A null candidate list means the name has no overloads, so nothing binds.
		/// </summary>
		private static MethodInfo BindToMethod(SMScript script, List<SMMethodInfo> funcs, ref object[] args)
		{
			if (funcs == null)
			{
				return null;
			}

			object[] result = null;

			MethodInfo method = null;

			// Each candidate starts from the untouched original args. A generic method consumes
			// leading type arguments and uses only what remains, so args cannot be shared across
			// attempts.
			var oldArgs = (object[])args.Clone();

			// Runs exactly two passes: i == 0 is the exact-type pass, and i == 1 is the conversion
			// pass, ended by the break below.
			for (int i = 0; ; ++i)
			{
				for (int j = 0; j < funcs.Count; ++j)
				{
					var pair = funcs[j];

					method = pair.Method;

					if (pair.Method.IsGenericMethod)
					{
						var gargs = method.GetGenericArguments();
						if ((result = GetGenericArguments(script, ref gargs, oldArgs)) == null)
						{
							continue;
						}
						method = method.MakeGenericMethod(gargs);
					}
					else
					{
						result = oldArgs;
					}

					result = ConvertArguments(script, method, pair.Attribute, result, i == 0);

					if (result != null)
					{
						args = result;

						return method;
					}

				}

				if (i == 1)
				{
					break;
				}
			}

			return null;
		}

		public static object[] GetGenericArguments(SMScript script, ref Type[] gargs, object[] args)
		{
			// There must be at least one argument per generic parameter. For example, 1 type
			// parameter with 3 args returns args[1..2].
			if (gargs.Length > args.Length)
			{
				return null;
			}

			Type[] _gargs = new Type[gargs.Length];

			for (int j = 0; j < gargs.Length; ++j)
			{
				Type type = null;
				object value = args[j];

				if (value == null)
				{
					return null;
				}

				// The check compares the exact type, so subclasses of SMFunction do not qualify. A
				// null, non-function or unknown name fails the whole binding and leaves gargs
				// unchanged.
				if (value.GetType() != typeof(SMFunction))
				{
					return null;
				}

				String gtype_name = ((SMFunction)value).GetName();

				type = script.mRuntime.FindType(gtype_name);

				if (type == null)
				{
					return null;
				}

				_gargs[j] = type;
			}

			// gargs is replaced only after every type resolved, so callers can pass it straight to
			// MakeGenericType or MakeGenericMethod.
			gargs = _gargs;

			int e = _gargs.Length;
			var parg = new object[args.Length - e];

			Array.Copy(args, e, parg, 0, parg.Length);

			return parg;
		}

		/// <summary>
		/// Builds the final invocation array for one method, or returns null if the script args
		/// cannot fill its parameters. When attribute.Script is set, the first parameter receives
		/// the SMScript, and script args start at parameter 1.
		/// </summary>
		public static object[] ConvertArguments(SMScript script, MethodInfo method, SMMethod attribute, object[] args, Boolean _explicit)
		{
			object[] gargs = null;
			ParameterInfo[] parameters = method.GetParameters();
			int args_count = args.Length;
			int params_length = parameters.Length;
			int parameters_count = params_length;
			Boolean is_param_array = false;
			Type param_array_type = null;
			object value = null;

			// The injected script counts as one supplied argument when it is checked against the
			// parameter counts.
			if (attribute.Script)
			{
				++args_count;
			}

			if (params_length > 0)
			{

				// params_length ends up as the number of required parameters. A trailing params
				// array is excluded as well.
				for (int i = parameters_count - 1; i >= 0; --i)
				{
					if (parameters[i].IsOptional)
					{
						--params_length;
					}
				}

				if ((is_param_array = TypeInfo.IsParamArray(parameters[parameters.Length - 1])))
				{
					--params_length;
				}
			}

			// Enough args must be given for every required parameter. The total may exceed the
			// parameter count only when a params array absorbs the extras. For example, Script
			// with (SMScript s, int a, int b = 5) and one arg gives args_count 2, required 2,
			// total 3, so the call is accepted.
			if (args_count >= params_length && (is_param_array || args_count <= parameters.Length))
			{
				int _argi = -1;
				gargs = new object[params_length];

				if (attribute.Script)
				{
					gargs[_argi = 0] = script;
				}

				++_argi;

				// parami walks the method parameters, while _args_k walks the script args. They
				// stay offset by _argi, which is 1 when the script is injected and 0 otherwise.
				int parami = _argi;

				if (_argi < parameters.Length)
				{
					Int32 _args_k = 0;

					for (; parami < parameters.Length; ++parami)
					{
						var parameter = parameters[parami];

						if (is_param_array && parami == parameters_count - 1)
						{
							param_array_type = parameter.ParameterType.GetElementType();

							// Every remaining script arg goes into the params array. If none
							// remain, the array is empty rather than null.
							Array array = Array.CreateInstance(param_array_type, Math.Max(args.Length - _args_k, 0));

							for (int _k = 0, _l = _args_k; _l < args.Length; ++_l, ++_k)
							{
								value = args[_l];

								// In the exact pass, null is allowed only for reference element
								// types, and any other value must match the element type exactly.
								if (_explicit)
								{
									if (value == null)
									{
										if (param_array_type.IsValueType)
										{
											return null;
										}
									}
									else if (value.GetType() != param_array_type)
									{
										return null;
									}
								}
								else
								{
									if (Interop.ChangeType(script, ref value, param_array_type) == false)
									{
										return null;
									}
								}

								array.SetValue(value, _k);
							}

							// This equals parami + 1, so the array grows to hold the params array
							// slot.
							Array.Resize(ref gargs, _args_k + (_argi + 1));

							gargs[parami] = array;
						}
						else
						{
							// A missing trailing optional parameter is filled with its declared
							// default. In the example above, b becomes 5 at parami 2.
							if (_args_k >= args.Length && parameter.IsOptional)
							{
								Array.Resize(ref gargs, _args_k + (_argi + 1));

								gargs[parami] = parameter.DefaultValue;
							}
							else
							{
								value = args[_args_k];

								if (_explicit)
								{
									if (value == null)
									{
										if (parameter.ParameterType.IsValueType)
										{
											return null;
										}
									}
									else if (value.GetType() != parameter.ParameterType)
									{
										return null;
									}
								}
								else
								{
									if (Interop.ChangeType(script, ref value, parameter.ParameterType) == false)
									{
										return null;
									}
								}

								// gargs starts at the required length and grows as optional
								// parameters are filled by the caller.
								if (parami >= gargs.Length)
								{
									Array.Resize(ref gargs, parami + 1);
								}

								gargs[parami] = value;
							}
						}

						++_args_k;
					}
				}

				return gargs;
			}

			return null;
		}

		/// <summary>
		/// Applies the same filling rules as the MethodInfo overload, but the injected-script flag
		/// comes from an SMConstructor attribute.
		/// </summary>
		public static object[] ConvertArguments(SMScript script, ConstructorInfo constructor, SMConstructor attribute, object[] args, Boolean _explicit)
		{
			object[] gargs = null;
			ParameterInfo[] parameters = constructor.GetParameters();
			Boolean is_param_array = false;
			int args_count = args.Length;
			int parameters_count = parameters.Length;
			int params_length = parameters_count;
			Type param_array_type = null;
			object value = null;


			if (attribute.Script)
			{
				++args_count;
			}

			if (params_length > 0)
			{

				for (int i = parameters_count - 1; i >= 0; --i)
				{
					if (parameters[i].IsOptional)
					{
						--params_length;
					}
				}

				if ((is_param_array = TypeInfo.IsParamArray(parameters[parameters.Length - 1])))
				{
					--params_length;
				}
			}

			// Accepts the args only if they cover the required parameters and overflow only into a
			// trailing params array.
			if (args_count >= params_length && (is_param_array || args_count <= parameters.Length))
			{
				int _argi = -1;
				gargs = new object[params_length];

				if (attribute.Script)
				{
					gargs[_argi = 0] = script;
				}

				++_argi;

				int parami = _argi;

				if (_argi < parameters.Length)
				{
					Int32 _args_k = 0;

					for (; parami < parameters.Length; ++parami)
					{
						var parameter = parameters[parami];

						if (is_param_array && parami == parameters_count - 1)
						{
							param_array_type = parameter.ParameterType.GetElementType();

							// Every script arg not yet used by an earlier parameter goes into the
							// params array.
							Array array = Array.CreateInstance(param_array_type, Math.Max(args.Length - _args_k, 0));

							for (int _k = 0, _l = _args_k; _l < args.Length; ++_l, ++_k)
							{
								value = args[_l];

								if (_explicit)
								{
									if (value == null)
									{
										if (param_array_type.IsValueType)
										{
											return null;
										}
									}
									else if (value.GetType() != param_array_type)
									{
										return null;
									}
								}
								else
								{
									if (Interop.ChangeType(script, ref value, param_array_type) == false)
									{
										return null;
									}
								}

								array.SetValue(value, _k);
							}

							Array.Resize(ref gargs, _args_k + (_argi + 1));

							gargs[parami] = array;
						}
						else
						{
							// An optional parameter with no script arg left takes its declared
							// DefaultValue.
							if (_args_k >= args.Length && parameter.IsOptional)
							{
								Array.Resize(ref gargs, _args_k + (_argi + 1));

								gargs[parami] = parameter.DefaultValue;
							}
							else
							{
								value = args[_args_k];

								if (_explicit)
								{
									if (value == null)
									{
										if (parameter.ParameterType.IsValueType)
										{
											return null;
										}
									}
									else if (value.GetType() != parameter.ParameterType)
									{
										return null;
									}
								}
								else
								{
									if (Interop.ChangeType(script, ref value, parameter.ParameterType) == false)
									{
										return null;
									}
								}

								if (parami >= gargs.Length)
								{
									Array.Resize(ref gargs, parami + 1);
								}

								gargs[parami] = value;
							}
						}

						++_args_k;
					}
				}

				return gargs;
			}

			return null;
		}

		/// <summary>
		/// Boxes one delegate parameter to object so that it fits into the object[] passed to
		/// SMFunction.Invoke.
		/// </summary>
		public static UnaryExpression SelectArguments(ParameterExpression s)
		{
			return Expression.Convert(s, typeof(object));
		}
		/// <summary>
		/// Creates one parameter expression per delegate parameter, in declaration order, keeping
		/// each type and name.
		/// </summary>
		public static ParameterExpression[] CreateArguments(ParameterInfo[] parameters)
		{
			int w;
			ParameterExpression[] temp = new ParameterExpression[parameters.Length];

			for (w = 0; w < temp.Length; ++w)
			{
				temp[w] = Expression.Parameter(parameters[w].ParameterType, parameters[w].Name);
			}

			return temp;
		}
	}
}
