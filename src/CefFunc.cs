/*
 * CefFunc keeps a V8 function value together with the V8 context it came from, so native code can
 * call that function later from any thread. Each instance registers itself in a static id-keyed
 * registry when built and leaves it on Dispose, and OnContextReleased uses that registry to
 * dispose every wrapper tied to a context that is going away. The Execute overloads accept
 * arguments as a CEF list, as .NET objects or as ready V8 values. Where needed they re-post the
 * call to the right thread, then convert the arguments, enter the context, call the function and
 * dispose what they converted. The converter methods map primitives, dates, enums, JSON tokens,
 * arrays, CEF dictionaries and lists, and, through reflection, .NET objects and attributed
 * contract types. Execution and disposal share _sync and the _executing/_markToDispose flags, so a
 * Dispose that arrives during a call is deferred until the call ends.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Xilium.CefGlue;
using Ixnevia.Cef.Utils;
using System.Linq;
using IxneVia.Client.CommonUtils.Utils;
using IxneVia.Client;
using Microsoft.Win32;
using System.Reflection;
using ODKv2API;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace CEFBrowserProcess
{
	public class CefFunc : IDisposable
	{
		/// <summary>
		/// True while a call is running; Dispose reads it under _sync and only marks the instance
		/// instead of releasing the context in the middle of a call.
		/// </summary>
		protected bool _executing = false;
		/// <summary>
		/// Set by a deferred Dispose or through MarkToDispose; the list and object-array Execute
		/// overloads dispose the instance when they finish if it is set, and Dispose(bool) only
		/// releases Value when it is set.
		/// </summary>
		protected bool _markToDispose = false;
		private readonly string _name;
		/// <summary>
		/// Key of this instance in _roots, taken from _counter in the constructor.
		/// </summary>
		private uint _id = 0;
		private static uint _counter = 0;
		/// <summary>
		/// Registry of live wrappers, so OnContextReleased can find those bound to a released
		/// context; every access locks the dictionary itself.
		/// </summary>
		private static Dictionary<uint, CefFunc> _roots = new Dictionary<uint, CefFunc>();
		/// <summary>
		/// Frame URL captured once at construction and used only in log messages, so it stays
		/// available after the context has been released.
		/// </summary>
		private readonly string _context_url;
		/// <summary>
		/// When true, Execute(CefListValue) asks MemoryController for a collection after every run.
		/// </summary>
		private bool _gcCollectExecution;

		#region ctor
		/// <summary>
		/// Serializes execution and disposal of this one instance; _roots uses its own lock.
		/// </summary>
		private object _sync = new object();

        public CefFunc(string name, CefV8Context context, CefV8Value value, bool gcCollectExecution = false)
        {
            _name = name;
            this.Context = context;
            this.Value = value;
            _gcCollectExecution = gcCollectExecution;

            if (context != null)
            {
                // The frame is only needed for its URL and is disposed right away; a null context
                // or frame leaves _context_url null.
                using (var frame = context.GetFrame())
                {
                    if (frame != null)
                        _context_url = frame.Url;
                }
            }

            try
            {
                lock (_roots)
                {
                    // The id is taken and stored under the same lock, so two threads constructing
                    // wrappers at the same time never get the same key.
                    _id = _counter++;
                    _roots.Add(_id, this);
                }
            }
            catch { } // In case cef is shut down we can't access this static object and we get an error here. Not having this causes an application crash in release version only
        }

		#endregion //CTOR

		#region properties
		/// <summary>
		/// Write-only; setting it true makes the next finished list or object-array Execute dispose
		/// this instance.
		/// </summary>
		internal bool MarkToDispose
		{
			set
			{
				_markToDispose = value;
			}
        }

        /// <summary>
        /// Becomes null after Dispose, and every Execute overload treats a null Context as "already
        /// disposed".
        /// </summary>
        public CefV8Context Context { get; private set; }
        public CefV8Value Value { get; private set; }

		public string Name
		{
			get { return _name; }
		}

        public string ContextUrl
        {
            get
            {
                return this._context_url;
            }
        }

        #endregion //properties

		#region execute
		/// <summary>
		/// Runs the function with arguments sent as a CEF list, re-posting itself to the context's
		/// task runner when called from another thread. Unlike the object-array overload, the lock
		/// is released before the function runs, so a Dispose from another thread during the call
		/// sees _executing and is deferred until the finally below.
		/// </summary>
		public void Execute(CefListValue list)
		{
			CefV8Value[] args = null;
			bool posted = false;
			try
			{
				// Captured locally so that the Exit in the inner finally, which runs outside the
				// lock, uses the same context that was entered.
				CefV8Context execution_context = null;
				lock (_sync)
				{
					if (Context == null)
					{
						this._executing = false;

						// ContextReleased is true when OnContextReleased disposed this wrapper,
						// which is expected, so no error is logged in that case.
						if (!ContextReleased)
							Program.logErrorToDisk(string.Format("Error execute func {0} after disposed '{1}'", _name, _context_url));

						return;
					}

					execution_context = Context;
					_executing = true;
					using (var task_runner = execution_context.GetTaskRunner())
					{
						if ((task_runner != null) && (!task_runner.BelongsToCurrentThread))
						{
							// The posted task gets its own copy, so it does not depend on the
							// caller's list, which the caller may release once this returns.
							var listCopy = list != null ? list.Copy() : null;
							// Returning here skips the arg cleanup and dispose-on-mark in the
							// finally, since args is still null and posted is set; _markToDispose is
							// honoured by the posted run instead.
							task_runner.PostTask(new GenericCefTaskBase<object>(x => ((CefFunc)x).Execute(listCopy), this, true));
							posted = true;
							return;
						}
					}

					// A failed Enter returns without calling the function; the outer finally still
					// clears _executing and honours a pending dispose mark.
					if (!execution_context.Enter())
					{
						_executing = false;
						return;
					}

					_executing = true;
				}

				// This inner try makes Exit always follow a successful Enter; call errors are
				// logged here rather than passed to the outer catch.
				try
				{
					// A null or empty list leaves args null, and the function is called with no
					// arguments.
					if ((list != null) && (list.Count > 0))
					{
						args = new CefV8Value[list.Count];
						for(int i = 0; i < list.Count; ++i)
						{
							// A conversion failure yields null in that slot rather than stopping
							// the loop.
							args[i] = CefFunc.GetAndConvertCefArg(list, i, this);
						}
					}

					// The return value is not used; the using disposes it at once.
					using (Value.ExecuteFunction(null, args))
					{
					}
				}
				catch (Exception ex)
				{
                    Program.logErrorToDisk(string.Format("error executing func : {0}", _name));
                    Program.logExceptionToDisk(ex);
				}
				finally
				{
					execution_context.Exit();
				}
			}
			catch (Exception ex)
			{
                // Reached only by exceptions raised outside the inner try, such as from the
                // task-runner lookup, posting or Enter.
                Program.logErrorToDisk(string.Format("Error execute func (2): {0}.  url:'{1}' has-context:{2} marked:{3}", _name, _context_url, (Context != null), _markToDispose));
                Program.logExceptionToDisk(ex);
			}
			finally
			{
				// The converted arguments belong to this method and are disposed here whether or
				// not the call succeeded.
				_executing = false;
				if (args != null)
				{
					foreach (var a in args)
					{
						try
						{
							if (a == null)
								continue;
							if (a != null)
							{
								if (!a.IsDisposed)
									a.Dispose();
							}
						}
						catch (Exception ex)
						{
                            Program.logErrorToDisk(string.Format("Error disposing arg: {0} - {1}", a.GetType().ToString(), ex.ToString()));
						}
					}
				}

				// A posted run honours the dispose mark itself, so it is skipped here to avoid
				// disposing before that run executes.
				if (_markToDispose && !posted)
					this.Dispose();

				if (_gcCollectExecution)
				{
					MemoryController.PerformGCCollect(false);
				}
			}
		}

		/// <summary>
		/// These callback helpers pack their arguments into an array and pass dispose = true, so
		/// the wrapper is disposed after a single completed call and acts as a one-shot callback.
		/// </summary>
		public void ExecuteCallback(object arg)
		{
			this.Execute(new object[] { arg }, true);
		}

		public void ExecuteCallback2(object arg1, object arg2)
		{
			this.Execute(new object[] { arg1, arg2 }, true);
		}

		public void ExecuteCallback3(object arg1, object arg2, object arg3)
		{
			this.Execute(new object[] { arg1, arg2, arg3 }, true);
		}

		public void ExecuteCallback4(object arg1, object arg2, object arg3, object arg4)
		{
			this.Execute(new object[] { arg1, arg2, arg3, arg4 }, true);
		}

		/// <summary>
		/// The same one-shot behaviour, with the caller's array used as it is.
		/// </summary>
		public void ExecuteCallbackArray(object[] argsArray)
		{
			this.Execute(argsArray, true);
		}

		/// <summary>
		/// Runs the function with .NET arguments, holding _sync for the whole call, including any
		/// conversion and the function itself. When dispose is true or a dispose mark is pending,
		/// the instance is disposed once a call completes on the renderer thread.
		/// </summary>
		public void Execute(object[] argsArray, bool dispose = false)
		{
			lock (_sync)
			{
				CefV8Value[] convertedArgs = null;
				try
				{
					if (Context == null)
					{
						this._executing = false;

						if(!ContextReleased)
							Program.logErrorToDisk(string.Format("Error execute func {0} after disposed '{1}'", _name, _context_url));

						return;
					}

					// V8 calls must run on the renderer thread; from any other thread the same
					// arguments and dispose flag are re-posted there.
					if (!CefRuntime.CurrentlyOn(CefThreadId.Renderer))
					{
						// Returning skips the dispose step at the end of the method, so the posted
						// run performs it instead.
						CefRuntime.PostTask(CefThreadId.Renderer, new GenericCefTaskBase<object>(x => ((CefFunc)x).Execute(argsArray, dispose), this, true));
						return;
					}

					// A failed Enter returns without calling the function and without reaching the
					// dispose step at the end.
					if (!Context.Enter())
						return;
					this._executing = true;
					try
					{
						bool isArgumentInvalid = false;
						if (argsArray != null && argsArray.Length > 0)
						{
							convertedArgs = new CefV8Value[argsArray.Length];
							for (int i = 0; i < argsArray.Length; ++i)
							{
								// Conversion goes through the virtual CreateToCefValue, so a
								// subclass can change how objects are mapped.
								convertedArgs[i] = CreateToCefValue(argsArray[i], null, this);
								if (convertedArgs[i] == null)
								{
									isArgumentInvalid = true;
									string msg = string.Format("Error execute function '{0}': fail to convert to cef paraemter {1}: {2}", _name, i, argsArray[i].ToString());
                                    Program.logErrorToDisk(msg);
									using (var frame = Context.GetFrame())
									{
										if (frame != null)
											frame.ExecuteJavaScript("console.warn(" + JsonConvert.ToString(msg) + ");", null, 0);
									}
									// Conversion stops at the first failure, and the function is
									// not called; the slots already filled are disposed in the
									// finally, and the unfilled null slots are skipped.
									break;
								}
							}
						}
                        if (!isArgumentInvalid)
                        {
                            using (Value.ExecuteFunction(null, convertedArgs))
                            {
                            }
                        }
					}
					catch (Exception ex)
					{
                        Program.logErrorToDisk(string.Format("Error execute func {0}: {1}", _name, ex.ToString()));
					}

					// Because the inner catch absorbs call errors, Exit is reached after every
					// successful Enter.
					Context.Exit();
				}
				catch (Exception ex)
				{
					this._executing = false;
					throw ex;
				}
				finally
				{
					if (convertedArgs != null)
					{
						foreach (var a in convertedArgs)
						{
							try
							{
								if (a == null)
									continue;

								if (!a.IsDisposed)
									a.Dispose();
							}
							catch (Exception ex)
							{
                                Program.logErrorToDisk(string.Format("Error Disposing arg: {0} - {1}", a.GetType().ToString(), ex.ToString()));
							}
						}
					}
					convertedArgs = null;
					this._executing = false;
				}

				// Runs inside the lock; Dispose takes _sync again on the same thread, which
				// Monitor allows because it is re-entrant.
				if (dispose || this._markToDispose)
					this.Dispose();
			}
		}
		
		/// <summary>
		/// Override point for argument conversion in the object-array Execute; by default it uses
		/// the full conversion with the reflection fallback.
		/// </summary>
		protected virtual CefV8Value CreateToCefValue(object value, CefV8Accessor accessor, CefFunc i_Func = null)
		{
			return ConvertAndSetValue(value, accessor, i_Func);
		}

		/// <summary>
		/// Converts one CEF list element into a V8 value. Strings must carry a type prefix:
		/// "S_hello" becomes the JS string "hello", while "O_" followed by JSON text is parsed into
		/// an object by Common.Convertors.CreateObjectFromJson. A string with neither prefix
		/// produces null. Errors are logged, with the function name when one is given, and null is
		/// returned.
		/// </summary>
		public static CefV8Value GetAndConvertCefArg(CefListValue list, int i, CefFunc i_Func = null)
		{
            CefV8Value retCefV8Value = null;
            try
            {
                CefValueType type = list.GetValueType(i);
                switch (type)
                {
                    case CefValueType.String:
                        string strParamValue = list.GetString(i);
                        if (strParamValue.StartsWith("S_"))
                        {
                            try
                            {
                                strParamValue = strParamValue.Substring(2);
                            }
                            catch
                            {
                                strParamValue = string.Empty;
                            }
                            retCefV8Value = CefV8Value.CreateString(strParamValue);
                        }

                        else if (strParamValue.StartsWith("O_"))
                        {
                            try
                            {
                                strParamValue = strParamValue.Substring(2);
                            }
                            catch
                            {
                                strParamValue = string.Empty;
                            }

                            retCefV8Value = Common.Convertors.CreateObjectFromJson(ref strParamValue, i_Func);
                        }
                        break;

                    case CefValueType.Int:
                        retCefV8Value = CefV8Value.CreateInt(list.GetInt(i));
                        break;

                    case CefValueType.Double:
                        retCefV8Value = CefV8Value.CreateDouble(list.GetDouble(i));
                        break;

                    case CefValueType.Bool:
                        retCefV8Value = CefV8Value.CreateBool(list.GetBool(i));
                        break;

                    case CefValueType.Null:
                        retCefV8Value = CefV8Value.CreateNull();
                        break;

                    case CefValueType.Dictionary:
                        using (var dic = list.GetDictionary(i))
                        {
                            // Nested dictionaries are converted recursively, and the CEF copy is
                            // disposed as soon as conversion ends.
                            retCefV8Value = createCefV8ValueFromCefDictinary(dic);
                        }
                        break;

                    case CefValueType.List:
                        var cefList = list.GetList(i);
                        retCefV8Value = createCefV8ValueFromCefList(cefList);
                        cefList.Dispose();
                        break;

                    // Types without a mapping here, such as binary, reach JavaScript as null.
                    default:
                        retCefV8Value = CefV8Value.CreateNull();
                        break;
                }
            }
            catch(Exception ex)
            {
                if(i_Func != null)
                  Program.logErrorToDisk(string.Format("error executing func (invliad parameter) : {0}, index: {1} ", i_Func._name, i));

                Program.logExceptionToDisk(ex);
            }

            return retCefV8Value;
        }
		#endregion //execute

		#region convertor methods
		
		/// <summary>
		/// Builds a JS array from the first dimension of a .NET array, converting each element with
		/// the full conversion, including the reflection fallback. If any element fails, the whole
		/// array is disposed and null is returned, so the caller sees the entire array as failed.
		/// </summary>
		private static CefV8Value createCefObjectFromArray(Array array, CefV8Accessor accessor)
		{
			var cefObj = CefV8Value.CreateArray(array.GetLength(0));
			int length = array.GetLength(0);
			for (int i = 0; i < length; i++)
			{
				// Each element's V8 value is disposed after SetValue, because the array holds its
				// own reference.
				using (var valueToSet = ConvertAndSetValue(array.GetValue(i), accessor))
				{
					if (valueToSet == null)
					{	
						cefObj.Dispose();
						cefObj = null;
						break;
					}
					cefObj.SetValue(i, valueToSet);
				}
			}
			return cefObj;
		}

		/// <summary>
		/// Maps a CefValue to a V8 value. Binary and Invalid become undefined, a null input returns
		/// null, and any other unlisted type leaves the result null.
		/// </summary>
		internal static CefV8Value ConvertAndSetValue(CefValue cefJson, CefFunc i_Func = null)
		{
			if (cefJson == null)
				return null;

			CefV8Value retCefV8Value = null;
			CefValueType type = cefJson.GetValueType();
			switch (type)
			{
				case CefValueType.Binary:
					retCefV8Value = CefV8Value.CreateUndefined();
					break;
				case CefValueType.Bool:
					retCefV8Value = CefV8Value.CreateBool(cefJson.GetBool());
					break;
				case CefValueType.Dictionary:
					using (var dict = cefJson.GetDictionary())
					{
						retCefV8Value = createCefV8ValueFromCefDictinary(dict);
					}
					break;
				case CefValueType.Double:
					retCefV8Value = CefV8Value.CreateDouble(cefJson.GetDouble());
					break;
				case CefValueType.Int:
					retCefV8Value = CefV8Value.CreateInt(cefJson.GetInt());
					break;
				case CefValueType.Invalid:
					retCefV8Value = CefV8Value.CreateUndefined();
					break;
				case CefValueType.List:
					using (var list = cefJson.GetList())
					{
						retCefV8Value = createCefV8ValueFromCefList(list);
					}
					break;
				case CefValueType.Null:
					retCefV8Value = CefV8Value.CreateNull();
					break;
				case CefValueType.String:
					retCefV8Value = CefV8Value.CreateString(cefJson.GetString());
					break;
			}
			return retCefV8Value;
		}

		/// <summary>
		/// Tries the fixed type mapping first. Only when that yields null does it fall back to
		/// copying public members through reflection, and only if do_not_convert_dot_net is false
		/// and the value is not a JToken. A JSON token that fails to convert therefore stays null
		/// and is not reflected over. Exceptions are logged and give null.
		/// </summary>
		internal static CefV8Value ConvertAndSetValue(object value, CefV8Accessor accessor, CefFunc i_Func = null, bool do_not_convert_dot_net = false)
		{
			CefV8Value retCefV8Value = null;
			try
			{
				retCefV8Value = ConvertAndSetValueNoDotnet(value, accessor, i_Func);
				if (retCefV8Value == null && !do_not_convert_dot_net && !(value is JToken))
				{
					retCefV8Value = createCefObjectFromDotNetObject(value, accessor, false);
				}
			}
			catch (Exception ex)
			{
				Program.logExceptionToDisk(ex);
			}
			return retCefV8Value;
		}

		/// <summary>
		/// Maps known types in a fixed order. The check for a contract-bearing JObject comes first,
		/// so such objects become proxies of the named type instead of plain JS objects. JArray is
		/// tested before Array. An unmatched type returns null, and callers read that null as "not
		/// handled".
		/// </summary>
		protected static CefV8Value ConvertAndSetValueNoDotnet(object value, CefV8Accessor accessor, CefFunc i_Func = null)
		{
			CefV8Value retCefV8Value = null;
			try
			{
				if (value is JObject && (value as JObject)["OdkObjectContract"] != null)
				{
					JObject jObject = value as JObject;
					// The contract value is resolved with Type.GetType, and the Id is passed on as
					// text so that event keys and method handlers can refer to that one remote
					// instance.
					retCefV8Value = createCefObjectFromDotNetInterface(Type.GetType(jObject["OdkObjectContract"].ToString()), i_Func, jObject["Id"].ToString());
				}
				else if (value is string)
				{
					retCefV8Value = CefV8Value.CreateString((string)value);
				}
				else if (value is int)
				{
					retCefV8Value = CefV8Value.CreateInt((int)value);
				}
				else if (value is uint)
				{
					retCefV8Value = CefV8Value.CreateUInt((uint)value);
				}
				else if (value is long)
				{
					// JS numbers are doubles, so a long above 2^53 loses precision; for example,
					// 9007199254740993 becomes 9007199254740992.
					retCefV8Value = CefV8Value.CreateDouble(Convert.ToDouble(value));
				}
				else if (value is double)
				{
					retCefV8Value = CefV8Value.CreateDouble((double)value);
				}
				else if (value is float)
				{
					retCefV8Value = CefV8Value.CreateDouble(Convert.ToDouble((float)value));
				}
				else if (value is bool)
				{
					retCefV8Value = CefV8Value.CreateBool((bool)value);
				}
				else if (value is DateTime)
				{
					retCefV8Value = CefV8Value.CreateDate(new CefBaseTime(Utils.CefTimeConverter.FromDateTimeToBaseTime((DateTime)value)));
				}
				else if (value == null)
				{
					retCefV8Value = CefV8Value.CreateNull();
				}
				else if (value.GetType().IsEnum)
				{
					// An enum is sent by its name, so DayOfWeek.Monday reaches JavaScript as
					// "Monday".
					retCefV8Value = CefV8Value.CreateString(value.ToString());
				}
				else if (value is JValue)
				{
					// A JValue is unwrapped and its raw value converted again; JToken is excluded
					// from the reflection fallback, so an unsupported raw value still yields null.
					retCefV8Value = ConvertAndSetValue(((JValue)value).Value, accessor, i_Func);
				}
				else if (value is JArray)
				{
					retCefV8Value = Common.Convertors.CreateCefObjectFromArray((JArray)value, accessor, i_Func);
				}
				else if (value is Array)
				{
					retCefV8Value = createCefObjectFromArray((Array)value, accessor);
				}
				else if (value is JObject)
				{
					retCefV8Value = Common.Convertors.CreateCefObjectFromJavascriptObject((JObject)value, accessor, i_Func);
				}
			}
			catch (Exception ex)
			{
				Program.logExceptionToDisk(ex);
			}
			return retCefV8Value;
		}
		
		/// <summary>
		/// Copies public instance properties (indexers excluded) and public fields onto a new JS
		/// object, converting each value through ConvertAndSetValue, so nested objects are
		/// reflected in turn. If any member fails to convert, or a getter throws, the whole object
		/// is disposed and null is returned.
		/// </summary>
		protected static CefV8Value createCefObjectFromDotNetObject(object value, CefV8Accessor accessor, bool do_not_convert_dot_net = false)
		{
			Type type = value.GetType();
            CefV8Value retCefV8Value = CefV8Value.CreateObject(accessor, null);
			
			PropertyInfo[] propertiesValues = type.GetProperties(BindingFlags.Public | BindingFlags.Instance);
			FieldInfo[] FieldsValues = type.GetFields(BindingFlags.Public | BindingFlags.Instance);

			try
			{
				foreach (PropertyInfo pi in propertiesValues)
				{
					if (!pi.GetIndexParameters().Any()) //skip indexers
					{
						var valToSet = pi.GetValue(value, null);
						{
							bool do_not_convert = do_not_convert_dot_net;
							// With the flag set, a non-null member keeps it only if its value is
							// primitive; non-primitive members are still allowed the reflection
							// fallback.
							if(do_not_convert_dot_net && (valToSet != null))
							{
								do_not_convert &= valToSet.GetType().IsPrimitive;
							}
						
							using (CefV8Value val = ConvertAndSetValue(valToSet, accessor, null, do_not_convert))
							{
								if (val == null)
								{
									throw new Exception("Fail to convert .net to Cef Value: " + pi.Name);
								}
								retCefV8Value.SetValue(pi.Name, val, CefV8PropertyAttribute.None);
							}
						}
					}
				}
				foreach (FieldInfo fi in FieldsValues)
				{
					using (CefV8Value val = ConvertAndSetValue(fi.GetValue(value), accessor, null))
					{
						if (val == null)
						{
							throw new Exception();
						}
						retCefV8Value.SetValue(fi.Name, val, CefV8PropertyAttribute.None);
					}
				}
			}
			catch (Exception ex)
			{
                Program.logExceptionToDisk(ex);
				retCefV8Value.Dispose();
				retCefV8Value = null;
			}
			return retCefV8Value;
		}

		/// <summary>
		/// Builds a JS proxy for a contract type. Public static properties and fields are copied as
		/// values. The type must carry the OdkObject attribute, or null is returned. Each declared
		/// instance event becomes a sub-object served by a handler stored per frame, and each
		/// declared public instance method becomes a native JS function. Events need the context of
		/// i_Func to find the frame; if that context is missing, the exception is caught and null
		/// is returned.
		/// </summary>
		private static CefV8Value createCefObjectFromDotNetInterface(Type i_Type, CefFunc i_Func, string i_Id)
		{
            CefV8Accessor accessor = null;
			CefV8Value retCefV8Value = CefV8Value.CreateObject(accessor, null);
			
            PropertyInfo[] propertiesValues = i_Type.GetProperties(BindingFlags.Public | BindingFlags.Static);
			FieldInfo[] FieldsValues = i_Type.GetFields(BindingFlags.Public | BindingFlags.Static);
            MethodInfo[] methodsValues = i_Type.GetMethods(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            EventInfo[] eventValues = i_Type.GetEvents(BindingFlags.Public | BindingFlags.Instance | BindingFlags.DeclaredOnly);

			try
			{
				foreach (PropertyInfo pi in propertiesValues)
				{
					if (!pi.GetIndexParameters().Any()) //skip indexers
					{
						// There is no instance here: only static members have values, and the
						// Type object passed as their target is ignored.
						using (CefV8Value val = ConvertAndSetValue(pi.GetValue(i_Type, null), accessor))
						{
							if (val == null)
							{
								throw new Exception();
							}
							retCefV8Value.SetValue(pi.Name, val, CefV8PropertyAttribute.None);
						}
					}
				}
				foreach (FieldInfo fi in FieldsValues)
				{
					using (CefV8Value val = ConvertAndSetValue(fi.GetValue(i_Type), accessor))
					{
						if (val == null)
						{
							throw new Exception();
						}
						retCefV8Value.SetValue(fi.Name, val, CefV8PropertyAttribute.None);
					}
				}


                //get odk object attributes
                Attribute odkObjectAttribute = i_Type.GetCustomAttributes().FirstOrDefault(x => x is OdkObject);


                if (odkObjectAttribute == null)
                {
                    retCefV8Value.Dispose();
                    return null;
                }

                string odkNameSpaceStr = ((OdkObject)odkObjectAttribute).OdkNamespace;
                string odkObjectNameStr = ((OdkObject)odkObjectAttribute).OdkObjectName;

                foreach (EventInfo ei in eventValues)
                {
                    // Unique per event and per instance; for example, namespace "ns", object
                    // "Obj", event "Changed" and id "7" give "ns.Obj.Changed_7".
                    string key = odkNameSpaceStr + "." + odkObjectNameStr + "." + ei.Name + "_" + i_Id;
                    Handlers foundHandler = null;
                    using (var frame = i_Func.Context.GetFrame())
                    if (CEF.OWCefRenderProcessHandler.Instance.m_HandlersByFrameId.TryGetValue(frame.Identifier,out foundHandler))
                    {
                        //get list of existing event handlers.   

                        var q = foundHandler.EventMethodHandlers.FirstOrDefault(x => x.Key == key);

                        // When the key is absent, FirstOrDefault returns a default pair whose
                        // Value is null, which leads to creating a new handler below.
                        var eventHandler = q.Value;
                        CefV8Value cbVal = CefV8Value.CreateObject(null, null);

                        if (eventHandler == null)
                        {
                            eventHandler = new EventCefFunctionHandler(ei, null);
                            // Stored so that later proxies for the same instance and event in this
                            // frame reuse the same handler.
                            foundHandler.EventMethodHandlers.Add(key, eventHandler);
                        }
 
                        eventHandler.fillEventObject(cbVal);
                        retCefV8Value.SetValue(ei.Name, cbVal, CefV8PropertyAttribute.None);
                        // The proxy keeps its own reference to the event object, so the local
                        // handle can be released.
                        cbVal.Dispose();
                    }
                }

				foreach(MethodInfo mi in methodsValues)
                {
                    // Each function is bound to the namespace, the method name and the instance
                    // id; SetMethodParams gives the handler the method's parameter information.
                    GenericCefFunctionHandler handler = new GenericCefFunctionHandler(odkNameSpaceStr, mi.Name, true, i_Id, null);
                    handler.SetMethodParams(mi);


                    using (CefV8Value val = CefV8Value.CreateFunction(mi.Name, handler))
                    {
                        retCefV8Value.SetValue(mi.Name, val, CefV8PropertyAttribute.None);
                    }
                }
			}
			catch (Exception ex)
			{
                
                Program.logExceptionToDisk(ex);
				retCefV8Value.Dispose();
				retCefV8Value = null;
			}
			return retCefV8Value;
		}
		#endregion //convertor methods

        #region execute
        /// <summary>
        /// Runs the function with V8 values that the caller already owns; they are not disposed
        /// here. There is no thread check, so callers must already be on the renderer thread. This
        /// overload never disposes the wrapper, even when a dispose mark is pending.
        /// </summary>
        public void Execute(CefV8Value[] args)
        {
            lock (_sync)
            {
                try
                {
                    _executing = true;

                    if (Context == null)
                        return;

                    if (Context.Enter())
                    {
                        try
                        {
                            using (Value.ExecuteFunction(null, args))
                            {
                            }
                        }
                        catch (Exception ex)
                        {
                            Program.logExceptionToDisk(ex);
                        }
                        Context.Exit();
                    }
                }
                catch (Exception ex)
                {
                    this._executing = false;
                    throw ex;
                }
                finally
                {
                    _executing = false;
                }
            }
        }
        #endregion //execute



        #region dispose
        /// <summary>
        /// Passing false means Value is released only if a dispose mark was already set; Context is
        /// always released, and both references are cleared.
        /// </summary>
        public virtual void Dispose()
        {
            Dispose(false);
        }


        /// <summary>
        /// In use by UI thread but also need to be releases by user threads,
        /// cef guide can't handle this case. and prefers to crash because of
        /// synchrnization failure and non early collecting of callback in JS,
        /// therefore: DON'T USE WITHOUT YOUR OWN SYNCHRONIZATION
        /// </summary>
        public virtual void Dispose(bool markToDispose)
        {
            lock (_roots)
            {
                // Removal from the registry happens even when disposal is deferred, so
                // OnContextReleased no longer sees a wrapper that is in the middle of a call;
                // removing it a second time later is harmless.
                _roots.Remove(_id);
            }
            lock (this._sync)
            {
                // A call is in progress, so disposal is only recorded; the running Execute
                // performs it when it finishes.
                if (_executing)
                {
                    _markToDispose = true;
                    return;
                }

                // OR-ing keeps an earlier mark from being cleared by a later Dispose(false).
                this._markToDispose |= markToDispose;
                if (Value != null)
                {
                    if(this._markToDispose)
                        Value.Dispose();
                }
                if (Context != null)
                {
                    Context.Dispose();
                    Context = null;
                }
                // Value is cleared even when it was not disposed, so this wrapper drops its handle
                // in every case.
                Value = null;
            }
        }
		#endregion //dispose

        /// <summary>
        /// Disposes every registered wrapper whose context is the same as the released one, matched
        /// with IsSame. The list is taken with ToList first because each Dispose removes entries
        /// from _roots; Dispose locks _roots again on the same thread, which the re-entrant lock
        /// allows. Wrappers that are running a call at that moment are only marked.
        /// </summary>
        public static void OnContextReleased(CefV8Context Context)
        {
            try
            {
                lock (_roots)
                {
                    var cefFunctionsToDispose = _roots.Values.Where(x => ((x.Context != null) && Context.IsSame(x.Context))).ToList();
                    foreach (CefFunc f in cefFunctionsToDispose)
                    {
                        f.ContextReleased = true;
                        f.Dispose();
                    }
                }
            }
            catch (Exception ex)
            {
                Program.logExceptionToDisk(ex);
            }
        }


        /// <summary>
        /// Converts a CEF dictionary into a JS object key by key, recursing into nested
        /// dictionaries and lists and disposing the nested CEF values afterwards. Types without a
        /// mapping, such as binary, become null properties.
        /// </summary>
        private static CefV8Value createCefV8ValueFromCefDictinary(CefDictionaryValue source)
        {
            var ret = CefV8Value.CreateObject(null);

            foreach (var key in source.GetKeys())
            {
                using (CefValue val = source.GetValue(key))
                {

                    CefV8Value convertedVal = null;
                    var CefType = source.GetValueType(key);
                    switch(CefType)
                    {
                        case CefValueType.Bool:
                            convertedVal = CefV8Value.CreateBool(val.GetBool());
                            break;
                        case CefValueType.Double:
                            convertedVal = CefV8Value.CreateDouble(val.GetDouble());
                            break;
                        case CefValueType.Int:
                            convertedVal = CefV8Value.CreateInt(val.GetInt());
                            break;
                        case CefValueType.Null:
                            convertedVal = CefV8Value.CreateNull();
                            break;
                        case CefValueType.String:
                            convertedVal = CefV8Value.CreateString(val.GetString());
                            break;
                        case CefValueType.Dictionary:
                            using (var dict = val.GetDictionary())
                            {
                                convertedVal = createCefV8ValueFromCefDictinary(dict);
                            }
                            break;
                        case CefValueType.List:
                            using (var list = val.GetList())
                            {
                                convertedVal = createCefV8ValueFromCefList(list);
                            }
                            break;
                    }

                    if (convertedVal == null)
                    {
                        ret.SetValue(key, CefV8Value.CreateNull());
                    }
                    else
                    {
                        ret.SetValue(key, convertedVal);
                        convertedVal.Dispose();
                    }

                }
            }

            return ret;
        }

        /// <summary>
        /// As in the dictionary version, nested dictionaries and lists are disposed after
        /// conversion.
        /// </summary>
        private static CefV8Value createCefV8ValueFromCefList(CefListValue source)
        {
            // The array is created with the source length, so each index is filled in place, and
            // unmapped types become null entries.
            CefV8Value ret = CefV8Value.CreateArray(source.Count);

            for(int i = 0; i < source.Count; i++)
            {
                using (CefValue val = source.GetValue(i))
                {


                    var CefType = val.GetValueType();
                    CefV8Value convertedVal = null;
                    switch (CefType)
                    {
                        case CefValueType.Bool:
                            convertedVal = CefV8Value.CreateBool(val.GetBool());
                            break;
                        case CefValueType.Double:
                            convertedVal = CefV8Value.CreateDouble(val.GetDouble());
                            break;
                        case CefValueType.Int:
                            convertedVal = CefV8Value.CreateInt(val.GetInt());
                            break;
                        case CefValueType.Null:
                            convertedVal = CefV8Value.CreateNull();
                            break;
                        case CefValueType.String:
                            convertedVal = CefV8Value.CreateString(val.GetString());
                            break;
                        case CefValueType.Dictionary:
                            using (var dict = val.GetDictionary())
                            {
                                convertedVal = createCefV8ValueFromCefDictinary(dict);
                            }
                            break;
                        case CefValueType.List:
                            using (var list = val.GetList())
                            {
                                convertedVal = createCefV8ValueFromCefList(list);
                            }
                            break;
                    }

                    if (convertedVal == null)
                    {
                        ret.SetValue(i, CefV8Value.CreateNull());
                    }
                    else
                    {
                        ret.SetValue(i, convertedVal);
                        convertedVal.Dispose();
                    }
                }
            }
            return ret;
        }

		/// <summary>
		/// Set only by OnContextReleased; it suppresses the "after disposed" error log for calls
		/// that arrive after the context is gone.
		/// </summary>
		private bool ContextReleased { get; set; } = false;
	}
}
