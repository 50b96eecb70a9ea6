      /*
       * An OSC message with an empty address whose arguments are all floats. Of its `count` slots,
       * only the first NbValidNumbers are sent. The type tag is rebuilt whenever that number
       * changes, so its 'f' entries always match the floats that pack writes.
       */
      using System.Collections.Generic;

      namespace OSC.NET
      {
          ///<summary>
          ///An OSC message carrying a fixed list of floats.
          ///</summary>
          public class OSCFloatsMessage : OSCMessage
          {
              /// <summary>
              /// Starts with `count` zeros, all of them valid. For example, count 3 gives the type
              /// tag ",fff".
              /// </summary>
              public OSCFloatsMessage(int count) : base("")
              {
                  this.clearValues();
                  this.numbers = new List<float>(count);
                  for (int i = 0; i < count; ++i) numbers.Add(0);

                  m_nbValidNumbers = count;

                  updateTypeTag();
              }

              public override int NbValidNumbers
              {
                 get { return m_nbValidNumbers; }
                 set
                 {
                    if (value == m_nbValidNumbers) return;
                    // After the base setter runs, the tag is rebuilt. For example, setting 2 out
                    // of 3 gives ",ff", and only two floats are packed.
                    base.NbValidNumbers = value;
                    updateTypeTag();
                 }
              }

              private void updateTypeTag()
              {
                  this.typeTag = ",";
                  for (int i = 0; i < m_nbValidNumbers; ++i)
                      AppendTag('f');
              }
          }
      }
