/*
 * Turns the node's XML markup into plain text plus style ranges, and cuts that markup at a
 * character count. On the outermost EndUpdate, Update reparses the markup as an XML fragment,
 * appends text nodes to rawText, and for each recognised tag pushes a color, font, scale or offset
 * on its stack. Each push or pop closes the previous run as a CharStyleRangeMulti (color, offset,
 * font index) or a CharStyleRangeScale. Tags are recognised through the named value dictionaries
 * filled by the setters plus the built-in style tag, and unknown tags contribute only their text.
 * SplitXML reparses the markup separately to return consumed and remaining halves with balanced
 * tags.
 */
using SR = global::SR;
using System;
using System.Collections.Generic;
using Zalrafen.License;
using Zalrafen.Kernel;
using Zalrafen.Kernel.CModel;
using Zalrafen.Kernel.Sys;
using System.ComponentModel;
using System.IO;
using System.Xml;
using System.Text;
using Color = System.Drawing.Color;
using Misc = Zalrafen.Kernel.Engine.Misc;

namespace Zalrafen.Fonts
{
	public partial class BlockTextEnriched : VTextProvider, IUriLoader, IManagedCategories, ICustomModel3
	{
		/// <summary>
		/// Parse results live in instance fields that Update rebuilds, so the output accessors
		/// describe the last completed Update.
		/// </summary>
		private class VComplexTextManager
		{
			/// <summary>
			/// EnrichedItem refuses style inputs named like these, since they are the built-in
			/// tags.
			/// </summary>
			public static string StyleTag = "style";
			public static string FontTag = "font";
			public static string ColorTag = "color";
			public static string ScaleTag = "scale";
			public static string YOffsetTag = "yoff";

			public static List<string> ReservedTagNames = new List<string>(
				new string[] {
					StyleTag,
					FontTag,
					ColorTag,
					ScaleTag,
					YOffsetTag
				}
			);

			/// <summary>
			/// Attribute strings are parsed with the invariant culture, so scale="0.73" is read
			/// with a dot as decimal separator whatever the machine locale.
			/// </summary>
			static TypeConverter colorTC = TypeDescriptor.GetConverter(typeof(Color));
			static TypeConverter fontTC = TypeDescriptor.GetConverter(typeof(VTypeface2)); 
			static TypeConverter floatTC = TypeDescriptor.GetConverter(typeof(Single));
			private IVComponent owner;
			private VTypeface2 defaultFont;
			private Color defaultTextColor;

			#region Input Accessors
			/// <summary>
			/// XML Input
			/// </summary>
			[Localizable(false)]
			public string XML
			{
				get
				{
					return xml;
				}
				// Compares against the unnormalised input, so assigning the same markup on every
				// validation does nothing; only a real change opens an update, converts CRLF to LF
				// so each line break is one character in rawText, ranges and SplitXML alike, and
				// reparses at the outermost EndUpdate.
				set
				{
					if (xmlCompare != value)
					{
						BeginUpdate();
						xml = value;
						xmlCompare = xml;
						forceXMLParse = true;
						if (xml != null)
						{
							xml = xml.Replace("\r\n", "\n"); // arrange carriage return to one character
						}
						EndUpdate();
					}
				}
			}
			/// <summary>
			/// oldXml is the normalised markup of the last Update and drives SourceXML; xmlCompare
			/// keeps the raw input for the setter's comparison.
			/// </summary>
			string oldXml;
			string xml;
			string xmlCompare;

			#endregion External Accessors

			#region Output Accessors

			/// <summary> internal accessor with dictionaries rewritten </summary>
			public StringEnriched GetEnrichedString()
			{
				// Needs a completed Update, which creates the range lists; the next Update
				// allocates new lists rather than clearing these.
				return new StringEnriched(closedRangesScale, closedRangesMulti, rawText.ToString());
			}

			/// <summary>
			/// Distinct typefaces in first-use order; range font indices are positions in this
			/// list.
			/// </summary>
			public IList<VTypeface2> UsedFonts
			{
				get { return usedFontList; }
			}

			public int FontCount
			{
				get
				{
					if (usedFontList == null)
						return 0;
					else
						return usedFontList.Count;
				}
			}

			/// <summary>
			/// Falls back to 0 when the default typeface never occurs in the text, e.g. when every
			/// character sits inside a font tag.
			/// </summary>
			public int DefaultFontIndex
			{
				get {
					int index = usedFontList.IndexOf(this.defaultFont);
					if(index < 0) {
						index = 0;
					}
					return index;
				}
			}

			public string RawText
			{
				get { return rawText.ToString(); }
			}
			#endregion Output Accessors

			#region Private members

			StringBuilder rawText = new StringBuilder();
			/// <summary>
			/// Length of rawText after the last parse; CloseAllOpenRanges ends the trailing run at
			/// characterCount - 1.
			/// </summary>
			int characterCount;
			/// <summary>
			/// Collects TextColor, Scaling and YOffset from setters between updates; Update merges
			/// it into its result and resets it.
			/// </summary>
			VComplexTextFlags flagsCSY;
			bool forceXMLParse;

			/// <summary>
			/// The value dictionaries map a tag name to the value used when the tag has no value
			/// attribute; presence of a name here is what makes that tag meaningful.
			/// </summary>
			Dictionary<string, VTypeface2> valuesFont = new Dictionary<string, VTypeface2>();

			/// <summary>Old Font list, to match with new one to decide which fonts need to be replaced because changed for instance due to XML-change</summary>
			List<VTypeface2> usedFontOld = new List<VTypeface2>();
			/// <summary>Creating structured info here, which fonts are used to allow later cleanup and loading / replacing</summary>
			List<VTypeface2> usedFontNew = new List<VTypeface2>();
			/// <summary>
			/// Distinct fonts of the current parse, cleared at the start of each Update.
			/// </summary>
			List<VTypeface2> usedFontList = new List<VTypeface2>();

			Dictionary<string, Color> valuesTextColor = new Dictionary<string, Color>();
			Dictionary<string, Single> valuesScaling = new Dictionary<string, Single>();
			Dictionary<string, Single> valuesYOffset = new Dictionary<string, Single>();

			/// <summary>
			/// Each pushed color gets the enclosing alpha times its own alpha over 255, so nested
			/// translucent colors fade further: outer 128 and inner 128 give 64, inner 255 keeps
			/// 128. Push hides Stack&lt;Color&gt;.Push instead of overriding it, so a call through
			/// a Stack&lt;Color&gt; reference skips the blending.
			/// </summary>
			class ColorStack : Stack<Color>
			{
				public ColorStack()
					: base()
				{
				}

				public void Push(Color c)
				{
					if (Count > 0)
					{
						Color peek = this.Peek();
						int alpha = Misc.Clamp((peek.A * c.A) / 255, 0, 255);
						c = Color.FromArgb(alpha, c);
					}
					base.Push(c);
				}

			}

			ColorStack stackTextColor = new ColorStack();
			Stack<VTypeface2> stackFont = new Stack<VTypeface2>();
			Stack<Single> stackScaling = new Stack<Single>();
			Stack<Single> stackYOffset = new Stack<Single>();

			/// <summary>working member only</summary>
			private List<CharStyleRangeScale> closedRangesScale;
			/// <summary>working member only</summary>
			private List<CharStyleRangeMulti> closedRangesMulti;
			/// <summary>
			/// Start index of the open scale run, and of the open color/offset/font run; null means
			/// no run is open. Scale runs are tracked apart, so a scale change does not cut a color
			/// run and vice versa.
			/// </summary>
			private int? lastScaleRangeStart;
			private int? lastMultiRangeStart;
			#endregion

			#region Editors

			/// <summary>
			/// Nothing is parsed here; the first outermost EndUpdate performs the first parse.
			/// </summary>
			public VComplexTextManager(IVComponent owner, Color defaultTextColor, VTypeface2 defaultFont)
			{
				this.owner = owner;
				this.defaultTextColor = defaultTextColor;
				this.defaultFont = defaultFont;
				this.forceXMLParse = true;
			}


			/// <summary>
			/// Nesting depth of BeginUpdate; EndUpdate reparses when it drops to 0 and clamps it
			/// there, so an unmatched EndUpdate still parses instead of going negative.
			/// </summary>
			int updating;
			public void BeginUpdate()
			{
				updating++;
			}

			/// <summary>
			/// Inner calls return None, so only the caller holding the outermost level receives the
			/// flags.
			/// </summary>
			public VComplexTextFlags EndUpdate()
			{
				if (--updating <= 0)
				{
					updating = 0;
					return Update();
				}
				else
				{
					return VComplexTextFlags.None;
				}
			}

			/// <summary>
			/// Rebuilds everything from xml: resets counters, stacks, range lists and rawText,
			/// parses, then merges setter flags and the font comparison. The base level of each
			/// stack is the default color, default font, scale 1 and offset 0, so Peek has a value
			/// throughout the parse.
			/// </summary>
			private VComplexTextFlags Update()
			{
                characterCount = 0;
				ClearStacks();
				usedFontList.Clear();
				closedRangesScale = new List<CharStyleRangeScale>();
				closedRangesMulti = new List<CharStyleRangeMulti>();
				lastScaleRangeStart = null;
				lastMultiRangeStart = null;
				rawText.Clear();

				VComplexTextFlags ret = VComplexTextFlags.None;
				// SourceXML is raised when the normalised markup differs from the last parsed one.
				if (xml != oldXml)
				{
					ret |= VComplexTextFlags.SourceXML;
				}
				oldXml = xml;

				if (xml != null)
				{
					try
					{
						// Fragment conformance accepts plain text and several top-level elements,
						// so markup needs no root element; whitespace is kept because it is
						// visible text.
						XmlReaderSettings settings = new XmlReaderSettings
						{
							ConformanceLevel = ConformanceLevel.Fragment,
							IgnoreComments = true,
							IgnoreProcessingInstructions = true,
							IgnoreWhitespace = false
						};
						using (System.IO.StringReader reader = new System.IO.StringReader(xml))
						using (XmlReader xmlReader = XmlReader.Create(reader, settings))
						{
							int charIndex = 0;
							stackTextColor.Push(defaultTextColor);
							stackFont.Push(this.defaultFont);
							stackScaling.Push(1);
							stackYOffset.Push(0);
							try
							{
								int oldToken = 1;
								bool xmlParseEx = false;
								// The loop ends when Read returns false; a Read that throws marks
								// the parse as partly invalid and the loop reads again, keeping
								// everything appended before the error in rawText and the ranges.
								while (oldToken != 0)
								{
									try
									{
										if (xmlReader.Read())
										{
											oldToken = 1;
										}
										else
										{
											oldToken = 0;
											break;
										}
									}
									catch
									{
										oldToken = -1;
										xmlParseEx = true;
										continue;
									}
									switch (xmlReader.NodeType)
									{
										case XmlNodeType.Text:
										case XmlNodeType.Whitespace:
											AppendText(xmlReader.Value, ref charIndex); break;
										case XmlNodeType.Element:
											string[] Values = null;
											// Non-style tags take only the first attribute named
											// value, in any letter case, e.g. <scale
											// value="0.73">, and ignore the rest; a tag without
											// attributes leaves Values null, which selects the
											// named default in ProcessElement.
											if (xmlReader.HasAttributes)
											{
												if (xmlReader.Name != BlockTextEnriched.VComplexTextManager.StyleTag)
												{
													while (xmlReader.MoveToNextAttribute())
													{
														// only one argument supported
														if (string.Equals(xmlReader.Name, "value", StringComparison.InvariantCultureIgnoreCase))
														{
															Values = new string[1];
															Values[0] = xmlReader.Value;
															break;
														}
													}
													xmlReader.MoveToElement();
												}
												else
												{
													// specialized Color Scale and YOffset
													Values = new string[3];
													// Style slots are 0 color, 1 scale, 2 yoff; a
													// missing attribute stays null and keeps the
													// enclosing value.
													while (xmlReader.MoveToNextAttribute())
													{
														//property names are case insensitive
														if (string.Equals(xmlReader.Name, BlockTextEnriched.VComplexTextManager.ColorTag, StringComparison.InvariantCultureIgnoreCase))
															Values[0] = xmlReader.Value;
														else if (string.Equals(xmlReader.Name, BlockTextEnriched.VComplexTextManager.ScaleTag, StringComparison.InvariantCultureIgnoreCase))
															Values[1] = xmlReader.Value;
														else if (string.Equals(xmlReader.Name, BlockTextEnriched.VComplexTextManager.YOffsetTag, StringComparison.InvariantCultureIgnoreCase))
															Values[2] = xmlReader.Value;
													}
													xmlReader.MoveToElement();
												}
											}
											// charIndex counts text characters so far, so the
											// tag's run starts at the next character.
											ProcessElement(xmlReader.Name, Values, charIndex);
											break;
										case XmlNodeType.EndElement:
											ProcessEndElement(xmlReader.Name, charIndex);
											break;
									}
								}
								// invalideXML makes each warning appear once until a parse without
								// errors resets it.
								if (xmlParseEx && !invalideXML)
								{
									VLog.Warning(owner, "XML in text property is partially invalid and can't be parsed!", VPopup.Never);
									invalideXML = true;
								}
								else if (!xmlParseEx)
								{
									invalideXML = false;
								}
							}
							catch (Exception ex)
							{
								if (!invalideXML)
								{
									VLog.Warning(owner, "XML in text property is partially invalid and can't be parsed: " + ex.Message, VPopup.Never);
									invalideXML = true;
								}
							}
							// Runs still open at the end, including ones whose end tag is missing,
							// are closed at the last character.
							characterCount = charIndex;
							CloseAllOpenRanges();
						}
					}
					catch
					{
						if (!invalideXML)
						{
							VLog.Warning(owner, "XML in text property is invalid!", VPopup.Never);
							invalideXML = true;
						}
					}
					ClearStacks();
				}
				// Setter flags and the font comparison are merged even when xml is null.
				ret |= flagsCSY;
				ret |= CheckUsedDictionaries();

				flagsCSY = VComplexTextFlags.None;
				this.forceXMLParse = false;

				return ret;
			}

			/// <summary>
			/// Working state of SplitXML only, recreated on each call: the open tags as text to
			/// reopen them, their end tags to close them, and the text consumed so far.
			/// </summary>
			Stack<string> openXMLTags; // string collects all open XML-tags
			Stack<string> closeXMLTags; // string collects closing in reversed order
			StringBuilder consumedText; // for splitting text we can collect what is already consumed

			/// <summary>
			/// This call is used to create a consumed and a remained string based on XML-input.
			/// It basically performs for a TextComponent the same step as the Text rendering does by itself during VText creation.
			/// It simply counts characters.
			/// This info can be used to process the XML-source in a way to split it into subtrees, which represent exactly the input.
			/// </summary>
			/// <param name="visibleCharCount">Number of rendered chars from text for the given XML</param>
			/// <param name="consumed">out-param to get the consumed input string</param>
			/// <param name="remained">out-param to get the remained input string</param>
			internal bool SplitXML(int visibleCharCount, out string consumed, out string remained)
			{
				// Empty markup returns false with both outputs null; a count of 0 returns the
				// whole markup as remained.
				consumed = null;
				remained = null;
				if (String.IsNullOrEmpty(xml))
				{
					return false;
				}
				if (visibleCharCount == 0)
				{
					remained = xml;
					return true;
				}

				consumedText = new StringBuilder();
				openXMLTags = new Stack<string>();
				closeXMLTags = new Stack<string>();

				long splitCharIndex = 0;

				int splitLine = 0;
				int splitLineChar = 0;
				bool fullyConsumed = false;
				int dataModeNr = 0; // 0 = writing close tags; 1 = collecting closing in reverse
				int xmlStrLength = xml.Length;

				string newXmlFirstPart = null;
				string newXmlSecondPart = null;
				try
				{
					XmlReaderSettings settings = new XmlReaderSettings
					{
						ConformanceLevel = ConformanceLevel.Fragment,
						IgnoreComments = true,
						IgnoreProcessingInstructions = true,
						IgnoreWhitespace = false
					};
					using (System.IO.Stream strReader = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(xml), false))
					using (System.IO.StreamReader txtReader = new System.IO.StreamReader(strReader)) // use for splitting only! otherwise use a string!
					{
						using (XmlReader xmlReader = XmlReader.Create(txtReader, settings))
						{
							IXmlLineInfo lineInfo = (IXmlLineInfo)xmlReader;
							try
							{
								int oldToken = 1;
								bool xmlParseEx = false;
								while (oldToken != 0)
								{
									try
									{
										if (xmlReader.Read())
										{
											oldToken = 1;
										}
										else
										{
											// Reaching the end of the markup resets dataModeNr, so
											// no split is made even after a fully consumed last
											// node.
											oldToken = 0;
											dataModeNr = 0;
											break;
										}
									}
									catch
									{
										oldToken = -1;
										xmlParseEx = true;
										continue;
									}
									switch (xmlReader.NodeType)
									{
										case XmlNodeType.Text:
										case XmlNodeType.Whitespace:
											string value = xmlReader.Value;
											int chrOffset = 0;
											// After a text node that ended exactly at the count,
											// the next text node marks the split at its start; a
											// node that is only a line break is stepped over.
											if (dataModeNr == 1)
											{
												oldToken = 0;
												splitLine = lineInfo.LineNumber - 1;
												splitLineChar = lineInfo.LinePosition - 1;
												if (value.Length == 1 && value[0] == '\n')
												{
													splitLineChar++;
												}
											}
											else if (ConsumeText(visibleCharCount, value, ref chrOffset, ref fullyConsumed))
											{
												dataModeNr = 1;
												if (!fullyConsumed)
												{
													oldToken = 0;
													splitLine = lineInfo.LineNumber - 1;
													splitLineChar = lineInfo.LinePosition - 1 + chrOffset;
												}
											}
											break;
										case XmlNodeType.Element:
											// An element after fully consumed text splits just
											// before its '<': LinePosition points at the tag name,
											// hence minus 2 for the 0-based column of the bracket.
											if (dataModeNr == 1)
											{
												oldToken = 0;
												splitLine = lineInfo.LineNumber - 1;
												splitLineChar = lineInfo.LinePosition - 2;
											}
											else
											{
												// Before the split each start tag is recorded with
												// its attributes written as name="value", so the
												// remained part can reopen it as given.
												List<string> valueStr = null;
												if (xmlReader.HasAttributes)
												{
													valueStr = new List<string>();
													while (xmlReader.MoveToNextAttribute())
													{
														//No, we do not need to differentiate between "style" and the other types here since we rewrite the XML exactly as we get it currently
														//there is no "interpretation" happening - just display exactly what we are given here..
														valueStr.Add(string.Format("{0}=\"{1}\"", xmlReader.Name, xmlReader.Value));
													}
													xmlReader.MoveToElement();
												}

												PushElement(xmlReader.Name, valueStr);
											}
											break;
										case XmlNodeType.EndElement:
											// End tags before the split pop their entries, so only
											// tags still open at the split are rebalanced; end
											// tags right after fully consumed text are popped too
											// and stay in the first part. A stray end tag pops an
											// empty stack, which throws and ends the parse with a
											// logged warning.
											PopEndElement();
											break;
									}
								}
								if (xmlParseEx && !invalideXML)
								{
									VLog.Warning(owner, "XML in text property is partially invalid and can't be parsed!", VPopup.Never);
									invalideXML = true;
								}
								else if (!xmlParseEx)
								{
									invalideXML = false;
								}
							}
							catch (Exception ex)
							{
								if (!invalideXML)
								{
									VLog.Warning(owner, string.Format("XML in text property is partially invalid and can't be parsed: {0}", ex.Message), VPopup.Never);
									invalideXML = true;
								}
							}

							// The line and column are turned into an index by rereading the
							// normalised markup line by line, adding 1 per line for the LF that
							// ReadLine drops.
							if (dataModeNr == 1)
							{
								txtReader.BaseStream.Position = 0;
								txtReader.DiscardBufferedData();
								int len = 0;
								for (int i = 0; i < splitLine; i++)
								{
									len += txtReader.ReadLine().Length + 1;
								}
								splitCharIndex = len + splitLineChar;
								if (splitCharIndex < xmlStrLength)
								{
									// dependend from return chars, just skip!
									if (xml[(int)splitCharIndex] == '\n')
									{
										splitCharIndex++;
									}

									// ReadToEnd empties the reader's buffer, so after rewinding
									// the stream the next Read refills it from the start.
									txtReader.ReadToEnd();
									txtReader.BaseStream.Position = 0;
									char[] buf = new char[splitCharIndex];
									txtReader.Read(buf, 0, (int)splitCharIndex);
									newXmlFirstPart = new string(buf, 0, (int)splitCharIndex);

									newXmlSecondPart = txtReader.ReadToEnd();
									// Leading spaces and line breaks are dropped, so the remainder
									// does not begin with the separator where the cut fell.
									newXmlSecondPart = newXmlSecondPart.TrimStart(new char[] { ' ', '\r', '\n' });
								}
							}
						}
					}
					// Without a remainder nothing is split and both outputs stay null.
					if (newXmlSecondPart != null && newXmlSecondPart.Length > 0)
					{
						CreateSplittedXMLs(newXmlFirstPart, newXmlSecondPart, out consumed, out remained);
					}
				}
				catch
				{
					if (!invalideXML)
					{
						VLog.Warning(owner, "XML in text property is invalid!", VPopup.Never);
						invalideXML = true;
					}
				}
				if (splitCharIndex > 0 && newXmlSecondPart != null)
					return true;
				else
					return false;
			}
			bool invalideXML = false;
			private bool ConsumeText(int visibleChars, string value, ref int chrOffset, ref bool fullyConsumed)
			{
				// consumedText holds the text of all nodes so far; once it reaches visibleChars,
				// chrOffset is how many characters of this node fit. Trailing CR/LF are ignored
				// for the fully consumed test: with 3 characters before, value ab plus a line feed
				// and a count of 5, chrOffset 2 equals the trimmed length 2, so the node is fully
				// consumed and chrOffset becomes 0.
				int oldLength = this.consumedText.Length;
				this.consumedText.Append(value);
				chrOffset = 0;
				if (this.consumedText.Length >= visibleChars)
				{
					chrOffset = visibleChars - oldLength;
					value = value.TrimEnd(new char[] { '\r', '\n' });
					if (chrOffset >= value.Length)
					{
						fullyConsumed = true; // special case - the only char is already consumed!
						chrOffset = 0;
					}
					return true;
				}
				return false;
			}

			[Localizable(false)]
			private void PushElement(string name, List<string> valueStr)
			{
				StringBuilder sb = new StringBuilder(name);
				if (valueStr != null)
				{
					foreach (string item in valueStr)
					{
						sb.Append(String.Format(" {0}", item)); // merge tags
					}
				}
				this.openXMLTags.Push(String.Format("<{0}>", sb.ToString()));
				this.closeXMLTags.Push(String.Format("</{0}>", name));
			}

			private void PopEndElement()
			{
				this.openXMLTags.Pop();
				this.closeXMLTags.Pop();
			}

			/// <summary>
			/// Closes the tags open at the split on the consumed part, innermost first, and reopens
			/// them on the remained part, outermost first; Stack.ToArray lists the top first, hence
			/// the reverse loop. Example: with &lt;a&gt;&lt;b&gt; open, consumed ends in
			/// &lt;/b&gt;&lt;/a&gt; and remained starts with &lt;a&gt;&lt;b&gt;.
			/// </summary>
			private void CreateSplittedXMLs(string firstPart, string secondPart, out string consumedXML, out string remainedXML)
			{
				StringBuilder sb = new StringBuilder(firstPart);
				while (closeXMLTags.Count > 0)
				{
					sb.Append(closeXMLTags.Pop());
				}
				consumedXML = sb.ToString();

				sb.Clear();

				string[] toAdd = openXMLTags.ToArray();
				for (int i = toAdd.Length - 1; i >= 0; i--)
				{
					sb.Append(toAdd[i]);
				}
				sb.Append(secondPart);
				remainedXML = sb.ToString();
			}

			/// <summary>
			/// Checks the named color, font, scale and offset dictionaries in that order, then the
			/// built-in style tag; a name in several dictionaries is handled by the first. Each
			/// branch pushes the new value, closes the run open up to charIndex - 1 with the values
			/// that applied to it, and starts a run at charIndex. Example: for ab&lt;color
			/// value="Red"&gt;cd&lt;/color&gt; no run is open at the tag, so one starts at 2; the
			/// end tag at index 4 closes 2..3 in red, and characters 0..1 get no range.
			/// </summary>
			private void ProcessElement(string element, string[] values, int charIndex)
			{
				if (element == null)
					return;

				if (valuesTextColor.ContainsKey(element)) //match with function cache!
				{
					Color col = stackTextColor.Peek();

					if (values != null)
					{
						// A value attribute overrides the named color; if conversion yields null,
						// the named value is pushed instead.
						Color? colText = (Color?)colorTC.ConvertFromInvariantString(values[0]);
						if (colText != null)
						{
							stackTextColor.Push(colText.Value);
						}
						else
						{
							stackTextColor.Push(valuesTextColor[element]);
						}
					}
					else
					{
						stackTextColor.Push(valuesTextColor[element]);
					}


					/// NEW SOLUTION, because there are ranges in there:
					if (lastMultiRangeStart != null && lastMultiRangeStart != charIndex)
					{
						// The closed run gets the color from before the push, because it describes
						// the text preceding the tag.
						CloseOpenMultiRange(col, stackYOffset.Peek(), this.ActiveFontIndex, lastMultiRangeStart.Value, (charIndex - 1), element);
					}
					lastMultiRangeStart = charIndex;
				}
				else if (valuesFont.ContainsKey(element)) //match with function cache!
				{
                    // Taken before the push so the closed run keeps the font that applied to it; a
                    // font not yet in usedFontList gets the index it will receive when text using
                    // it is appended.
                    int activeFontIndex = this.ActiveFontIndex;
					if (values != null)
					{
						VTypeface2 fn = (VTypeface2)fontTC.ConvertFromInvariantString(values[0]);
						stackFont.Push(fn);
					}
					else
					{
						stackFont.Push(valuesFont[element]);
					}

					/// NEW SOLUTION, because there are ranges in there:
					if (lastMultiRangeStart != null && lastMultiRangeStart != charIndex)
					{
						CloseOpenMultiRange(stackTextColor.Peek(), stackYOffset.Peek(), activeFontIndex, lastMultiRangeStart.Value, (charIndex - 1), null);
					}
					lastMultiRangeStart = charIndex;

				}
				else if (valuesScaling.ContainsKey(element)) //match with function cache!
				{
					// Falls back to 1 on an empty stack, although the base level pushed by Update
					// normally prevents that.
					Single scale = 1;
					if (stackScaling.Count > 0)
					{
						scale = stackScaling.Peek();
					}
					if (values != null)
					{
						stackScaling.Push((Single)floatTC.ConvertFromInvariantString(values[0]));
					}
					else
					{
						stackScaling.Push(valuesScaling[element]);
					}

					/// NEW SOLUTION, because there are ranges in there:
					if (lastScaleRangeStart != null && lastScaleRangeStart != charIndex)
					{
						CloseOpenScaleRange(scale, lastScaleRangeStart.Value, (charIndex - 1), element);
					}
					lastScaleRangeStart = charIndex;

				}
				else if (valuesYOffset.ContainsKey(element)) //match with function cache!
				{
					Single off = stackYOffset.Peek();
					if (values != null)
					{
						stackYOffset.Push((Single)floatTC.ConvertFromInvariantString(values[0]));
					}
					else
					{
						stackYOffset.Push(valuesYOffset[element]);
					}

					/// NEW SOLUTION, because there are ranges in there:
					if (lastMultiRangeStart != null && lastMultiRangeStart != charIndex)
					{
						CloseOpenMultiRange(stackTextColor.Peek(), off, this.ActiveFontIndex, lastMultiRangeStart.Value, (charIndex - 1), element);
					}
					lastMultiRangeStart = charIndex;
				}
				else if (element.Equals(BlockTextEnriched.VComplexTextManager.StyleTag)) //match with function cache!
				{
					// Style sets color, scale and offset at once; an attribute left out pushes a
					// copy of the current value, so the matching end tag can pop all three stacks.
					if (values == null)
						values = new string[3];

					Color col = stackTextColor.Peek();

					// A copied color is pushed through the Stack<Color> cast, so ColorStack's
					// alpha blending is not applied a second time to an already blended color.
					if (values[0] != null)
					{
						stackTextColor.Push((Color)colorTC.ConvertFromInvariantString(values[0]));
					}
					else if (stackTextColor.Count > 0)
					{
						((Stack<Color>)stackTextColor).Push(stackTextColor.Peek());
					}

					if (lastMultiRangeStart != null && lastMultiRangeStart != charIndex)
					{
						CloseOpenMultiRange(col, stackYOffset.Peek(), this.ActiveFontIndex, lastMultiRangeStart.Value, (charIndex - 1), null);
					}
					lastMultiRangeStart = charIndex;

					Single scale = 1;
					if (stackScaling.Count > 0)
					{
						scale = stackScaling.Peek();
					}
					if (values[1] != null)
					{
						stackScaling.Push((Single)floatTC.ConvertFromInvariantString(values[1]));
					}
					else if (stackScaling.Count > 0)
					{
						stackScaling.Push(stackScaling.Peek());
					}
					else
					{
						stackScaling.Push(1);
					}

					/// NEW SOLUTION, because there are ranges in there:
					if (lastScaleRangeStart != null && lastScaleRangeStart != charIndex)
					{
						CloseOpenScaleRange(scale, lastScaleRangeStart.Value, (charIndex - 1), null);
					}
					lastScaleRangeStart = charIndex;


					Single off = stackYOffset.Peek();
					if (values[2] != null)
					{
						stackYOffset.Push((Single)floatTC.ConvertFromInvariantString(values[2]));
					}
					else if (stackYOffset.Count > 0)
					{
						stackYOffset.Push(stackYOffset.Peek());
					}
					else
					{
						stackYOffset.Push(0);
					}
					if (lastMultiRangeStart != null && lastMultiRangeStart != charIndex)
					{
						CloseOpenMultiRange(stackTextColor.Peek(), off, this.ActiveFontIndex, lastMultiRangeStart.Value, (charIndex - 1), null);
					}
					lastMultiRangeStart = charIndex;
				}
			}

			/// <summary>Find and remember VTypeface from Highest to Lowest number (in case of duplicates</summary>
			private void AppendText(string text, ref int chrCount)
			{
				// Appends a text node, advances the shared character index, and records the font
				// on top of the stack twice: once per node in usedFontNew for change detection and
				// once per distinct font in usedFontList for range indices. Empty text touches
				// neither list.
				if (string.IsNullOrEmpty(text))
					return;

				rawText.Append(text);
				chrCount += text.Length;

				VTypeface2 typeface = stackFont.Peek();

				int id = usedFontList.IndexOf(typeface);
				usedFontNew.Add(typeface);

				if (id < 0)
				{
					id = usedFontList.Count; // important to get correct list NEW add, if id gave not back a value
					usedFontList.Add(typeface);
				}

			}

			/// <summary>
			/// Pops the value the start tag pushed and closes the run since the last boundary with
			/// that popped value, which is the one that applied to the enclosed text. A new run
			/// starts at charIndex only while some stack is still above its base level; otherwise
			/// the text that follows is left without a range.
			/// </summary>
			private void ProcessEndElement(string element, int charIndex)
			{
				if (element == null)
					return;

				if (valuesTextColor.ContainsKey(element)) //match with function cache!
				{
					Color c = stackTextColor.Pop();

					/// NEW SOLUTION, because there are ranges in there:
					if (lastMultiRangeStart != null && lastMultiRangeStart != charIndex)
					{
						CloseOpenMultiRange(c, stackYOffset.Peek(), this.ActiveFontIndex, lastMultiRangeStart.Value, (charIndex - 1), element);
					}
					if (this.AnyMultiRangeOpen())
						lastMultiRangeStart = charIndex;
					else
						lastMultiRangeStart = null;
				}
				else if (valuesFont.ContainsKey(element)) //match with function cache!
				{
					VTypeface2 fn = stackFont.Pop();

					int index = usedFontList.IndexOf(fn);
					if (index == -1)
					{
						// Same fallback as ActiveFontIndex: a font no text used yet gets the next
						// free index.
						index = usedFontList.Count;
					}

					/// NEW SOLUTION, because there are ranges in there:
					if (lastMultiRangeStart != null && lastMultiRangeStart != charIndex)
					{
						CloseOpenMultiRange(stackTextColor.Peek(), stackYOffset.Peek(), index, lastMultiRangeStart.Value, (charIndex - 1), null);
					}
					if (this.AnyMultiRangeOpen())
						lastMultiRangeStart = charIndex;
					else
						lastMultiRangeStart = null;
				}
				else if (valuesScaling.ContainsKey(element)) //match with function cache!
				{
					// Relies on the matching start tag having set lastScaleRangeStart.
					Single count = stackScaling.Pop();

					/// NEW SOLUTION, because there are ranges in there:
					if (lastScaleRangeStart != charIndex)
					{
						CloseOpenScaleRange(count, lastScaleRangeStart.Value, (charIndex - 1), element);
					}
					if (this.AnyScaleRangeOpen())
						lastScaleRangeStart = charIndex;
					else
						lastScaleRangeStart = null;

				}
				else if (valuesYOffset.ContainsKey(element)) //match with function cache!
				{
					Single y = stackYOffset.Pop();

					if (lastMultiRangeStart != null && lastMultiRangeStart != charIndex)
					{
						CloseOpenMultiRange(stackTextColor.Peek(), y, this.ActiveFontIndex, lastMultiRangeStart.Value, (charIndex - 1), element);
					}
					if (this.AnyMultiRangeOpen())
						lastMultiRangeStart = charIndex;
					else
						lastMultiRangeStart = null;
				}
				else if (element.Equals(BlockTextEnriched.VComplexTextManager.StyleTag)) //match with function cache!
				{
					// Close all Tags in order!
					Single scale = stackScaling.Pop();
					if (lastScaleRangeStart != charIndex)
					{
						CloseOpenScaleRange(scale, lastScaleRangeStart.Value, (charIndex - 1), null);
					}
					Color col = stackTextColor.Pop();
					Single y = stackYOffset.Pop();
					if (lastMultiRangeStart != null && lastMultiRangeStart != charIndex)
					{
						CloseOpenMultiRange(col, y, this.ActiveFontIndex, lastMultiRangeStart.Value, (charIndex - 1), null);
					}

					if (this.AnyMultiRangeOpen())
						lastMultiRangeStart = charIndex;
					else
						lastMultiRangeStart = null;

					if (this.AnyScaleRangeOpen())
						lastScaleRangeStart = charIndex;
					else
						lastScaleRangeStart = null;
				}
			}

			/// <summary>
			/// Depth 1 is the base level pushed by Update, so any depth above 1 means a tag is
			/// still open.
			/// </summary>
			private bool AnyMultiRangeOpen()
			{
				return (stackFont.Count > 1 || stackTextColor.Count > 1 || stackYOffset.Count > 1);
			}

			private bool AnyScaleRangeOpen()
			{
				return (stackScaling.Count > 1);
			}

			private void CloseOpenScaleRange(float scale, int start, int end, string id = null)
			{
				closedRangesScale.Add(new CharStyleRangeScale(start, scale, end, id));
			}
			private void CloseOpenMultiRange(Color color, float yOffset, int fontIndex, int start, int end, string id = null)
			{
				closedRangesMulti.Add(new CharStyleRangeMulti(start, color, yOffset, fontIndex, end, id));
			}

			/// <summary>
			/// A run starting at characterCount would be empty, so trailing tags with no text after
			/// them add no range.
			/// </summary>
			private void CloseAllOpenRanges()
			{
				// close if range is open so that chars to the last exist!
				if (lastScaleRangeStart != null && lastScaleRangeStart.Value < characterCount)
				{
					CloseOpenScaleRange(stackScaling.Peek(), lastScaleRangeStart.Value, characterCount - 1);
				}

				if (lastMultiRangeStart != null && lastMultiRangeStart.Value < characterCount)
				{
					CloseOpenMultiRange(stackTextColor.Peek(), stackYOffset.Peek(), this.ActiveFontIndex, lastMultiRangeStart.Value, characterCount - 1);
				}
			}

			/// <summary>
			/// Compares the per-node font sequence of this parse with the previous one: a different
			/// length or any differing entry raises Font, two nulls counting as equal, e.g. [A, A]
			/// before and [A, B] now. The lists are then swapped and the spare one cleared, so
			/// nothing is allocated per parse.
			/// </summary>
			private VComplexTextFlags CheckUsedDictionaries()
			{
				VComplexTextFlags flags = VComplexTextFlags.None;

				if (usedFontOld.Count != usedFontNew.Count)
				{
					flags |= VComplexTextFlags.Font;
				}
				else
				{
					int len = usedFontNew.Count;
					for (int i = 0; i < len; i++)
					{
						if (usedFontOld[i] != null || usedFontNew[i] != null)
						{
							if (usedFontOld[i] == null || !usedFontOld[i].Equals(usedFontNew[i]))
							{
								flags |= VComplexTextFlags.Font;
								break;
							}
						}
					}
				}

				List<VTypeface2> switched = usedFontOld;
				usedFontOld = usedFontNew;
				usedFontNew = switched;
				usedFontNew.Clear();
				return flags;
			}
			/// <summary>
			/// Index of the font on top of the stack; a font no text has used yet gets
			/// usedFontList.Count, the slot it would take next.
			/// </summary>
			private int ActiveFontIndex
			{
				get
				{
					int activeFontIndex = this.usedFontList.IndexOf(this.stackFont.Peek());
					if (activeFontIndex == -1)
					{
						activeFontIndex = this.usedFontList.Count;
					}
					return activeFontIndex;
				}
			}
			#endregion Private members

			/// <summary>
			/// Drops every named value and registers the built-in color, scale and yoff tags with
			/// White, 1 and 0, so those tags go through the generic branches; font gets no built-in
			/// entry. The enclosing update makes a call outside any update parse once.
			/// </summary>
			internal void ClearValues()
			{
				this.BeginUpdate();
				this.valuesTextColor.Clear();
				this.valuesFont.Clear();
				this.valuesScaling.Clear();
				this.valuesYOffset.Clear();
				this.valuesTextColor.Add(ColorTag, Color.White);
				this.valuesScaling.Add(ScaleTag, 1f);
				this.valuesYOffset.Add(YOffsetTag, 0f);
				this.forceXMLParse = true;
				this.EndUpdate();
			}

			private void ClearStacks()
			{
				stackTextColor.Clear();
				stackFont.Clear();
				stackScaling.Clear();
				stackYOffset.Clear();
			}

			/// <summary>
			/// Returns Color.Empty for a null or empty name, and also for an unknown name, since
			/// TryGetValue leaves the default.
			/// </summary>
			public Color GetTextColor(string name)
			{
				if (string.IsNullOrEmpty(name))
					return Color.Empty;

				Color color;
				this.valuesTextColor.TryGetValue(name, out color);
				return color;
			}
			/// <summary>
			/// A null name replaces the default color at the base of the stack, any other name sets
			/// or registers that tag. Both flag TextColor and, outside an outer update, reparse at
			/// once; a value equal to what GetTextColor returns changes nothing.
			/// </summary>
			public void SetTextColor(string name, Color value)
			{
				if (this.GetTextColor(name) != value)
				{
					this.BeginUpdate();
					if (name == null)
					{
						defaultTextColor = value;
					}
					else
					{
						if (!valuesTextColor.ContainsKey(name)) // closed loop with predefined ones - in Update! #451#
							this.forceXMLParse = true;
						this.valuesTextColor[name] = value;
					}
					this.flagsCSY |= VComplexTextFlags.TextColor;
					this.EndUpdate();
				}
			}
			public VTypeface2 GetFont(string name)
			{
				if (string.IsNullOrEmpty(name))
					return null;

				VTypeface2 fn;
				this.valuesFont.TryGetValue(name, out fn);
				return fn;
			}
			/// <summary>
			/// Raises no flag itself: font changes surface through CheckUsedDictionaries when the
			/// reparse sees different typefaces per text node. A null name replaces the default
			/// font.
			/// </summary>
			public void SetFont(string name, VTypeface2 value)
			{
				if (this.GetFont(name) != value)
				{
					this.BeginUpdate();
					if (name == null)
					{
						this.defaultFont = value;
					}
					else
					{
						this.valuesFont[name] = value;
					}
					this.EndUpdate();
				}
			}

			/// <summary>
			/// NaN for an unknown name makes SetScaling treat any value as a change, so a new scale
			/// tag is always registered.
			/// </summary>
			public float GetScaling(string name)
			{
				if (string.IsNullOrEmpty(name))
					return 1;

				float scale;
				if (this.valuesScaling.TryGetValue(name, out scale))
					return scale;
				return float.NaN;
			}
			/// <summary>
			/// A null name changes nothing apart from running an update cycle, since scale has no
			/// default to replace.
			/// </summary>
			public void SetScaling(string name, float value)
			{
				if (this.GetScaling(name) != value)
				{
					this.BeginUpdate();
					if (name != null)
					{
						if (!valuesScaling.ContainsKey(name)) // closed loop with predefined ones - in Update! #451#
							this.forceXMLParse = true;
						this.valuesScaling[name] = value;
						this.flagsCSY |= VComplexTextFlags.Scaling;
					}
					this.EndUpdate();
				}
			}
			/// <summary>
			/// Returns 0 for empty or unknown names.
			/// </summary>
			public float GetYOffset(string name)
			{
				if (string.IsNullOrEmpty(name))
					return 0;

				float offset;
				this.valuesYOffset.TryGetValue(name, out offset);
				return offset;
			}
			/// <summary>
			/// As with SetScaling, a null name only runs an update cycle.
			/// </summary>
			public void SetYOffset(string name, float value)
			{
				if (this.GetYOffset(name) != value)
				{
					this.BeginUpdate();
					if (name != null)
					{
						if (!valuesYOffset.ContainsKey(name)) // closed loop with predefined ones - in Update! #451#
							this.forceXMLParse = true;
						this.valuesYOffset[name] = value;
						this.flagsCSY |= VComplexTextFlags.YOffset;
					}
					this.EndUpdate();
				}
			}

		}
	}
}
