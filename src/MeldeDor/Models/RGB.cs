/*
 * Stores a colour either as byte red, green and blue channels or as float hue, saturation and
 * luminance, and converts between the two with static methods. RGB2HSL hands back hue in degrees
 * from 0 up to 360, and saturation and luminance from 0 to 1, through out parameters. HSL2RGB
 * takes the same ranges and overwrites the channels of an RGB instance the caller supplies,
 * calling Hue_2_RGB once per channel.
 */
using System;
using System.Linq;

/// <summary>
/// Used to convert between RGB and HSL
/// </summary>

namespace MeldeDor.Models
{
    public class RGB
    {
        public byte Red;
        public byte Green;
        public byte Blue;

        public const short R = 2;
        public const short G = 1;
        public const short B = 0;

        public RGB()
        {
        }
        public RGB( byte red, byte green, byte blue)
        {
            Red = red;
            Green = green;
            Blue = blue;
        }
        public System.Drawing.Color Color
        {
            set
            {
                Red = value.R;
                Green = value.G;
                Blue = value.B;
            }
            // Alpha is not stored, so the colour read back is always opaque whatever alpha was
            // assigned.
            get { return System.Drawing.Color.FromArgb(Red,Green,Blue); }
        }
        public override bool Equals(object obj)
        {
            RGB other = obj as RGB;
            if( other == null )
            {
                return false;
            }
            return (other.Red == Red) && (other.Green == Green) && ( other.Blue == Blue);
        }
        public void copy(RGB other)
        {
            Red = other.Red;
            Green = other.Green;
            Blue = other.Blue;
        }
    }

    public class HSL
    {
        public float Hue;
        public float Saturation;
        public float Luminance;

        public HSL()
        {
        }
        public HSL(HSL hsl)
        {
            Hue = hsl.Hue;
            Saturation = hsl.Saturation;
            Luminance = hsl.Luminance;
        }
        public HSL(float hue, float saturation, float luminance)
        {
            Hue = hue;
            Saturation = saturation;
            Luminance = luminance;
        }
        /// <summary>
        /// v must not be null; the floats are compared exactly, with no tolerance.
        /// </summary>
        public bool Equals( HSL v)
        {
            return (Hue == v.Hue) && (Saturation == v.Saturation) && (Luminance == v.Luminance);
        }
    }
    public class ColorConverter
    {
        /// <summary>
        /// Convert a RGB colorspace to a HSL colorspace
        /// </summary>
        /// <param name="red">Red channel of the RGB space</param>
        /// <param name="green">Green channel of the RGB space</param>
        /// <param name="blue">Blue channel of the RGB space</param>
        /// <param name="hue">Hue channel of the HSL space</param>
        /// <param name="saturation">Saturation channel of the HSL space</param>
        /// <param name="luminance">Luminance channel of the HSL space</param>
        public static void RGB2HSL( byte red, byte green, byte blue, out float hue, out float saturation, out float luminance)
        {
			float normalizedRed = red / 255.0f;
			float normalizedGreen = green / 255.0f;
			float normalizedBlue = blue / 255.0f;
			
            float minValue = Math.Min( Math.Min(normalizedRed, normalizedGreen), normalizedBlue);
			float maxValue = Math.Max( Math.Max(normalizedRed, normalizedGreen), normalizedBlue);
			float deltaMaxMin = maxValue - minValue;
			
			// Luminance is the midpoint of the largest and smallest channel. When the two are
			// equal the colour is grey, so hue and saturation stay 0.
			luminance = (maxValue + minValue) / 2.0f;
			hue = 0;
			saturation = 0;
			if ( deltaMaxMin != 0.0f)
			{
				// Example: (255, 128, 0) gives max 1, min 0, delta 1 and luminance 0.5. That is
				// not below 0.5, so saturation is 1 / (2 - 1 - 0) = 1.
				saturation = luminance < 0.5f ? deltaMaxMin / (maxValue + minValue) : deltaMaxMin / (2 - maxValue - minValue);
					

				// The largest channel picks a sector, with red winning ties, giving hue in sixths
				// of a turn from -1 to 5. For the example, red gives (0.502 - 0) / 1 = 0.502,
				// which is 30.1 degrees after scaling.
				if ( normalizedRed == maxValue)
					hue = (normalizedGreen - normalizedBlue) / deltaMaxMin;
				else if (normalizedGreen == maxValue)
					hue = (2 + (normalizedBlue - normalizedRed) / deltaMaxMin) ;
				else if (normalizedBlue == maxValue)
					hue = (4.0f + (normalizedRed - normalizedGreen) / deltaMaxMin);

                hue *= 60;
                // Only the red branch can go negative, when blue exceeds green: (255, 0, 128)
                // gives -30.1, which wraps to 329.9.
                if (hue < 0)
                {
                    hue = hue + 360;
                }
            }
        }

        public static void HSL2RGB( HSL hsl, RGB rgb)
        {
			if (hsl.Saturation > 0.0f)
			{
				float temp1, temp2;
				float temp_hue = hsl.Hue / 360.0f;

				// These are the upper and lower channel levels; hue 30.1, saturation 1 and
				// luminance 0.5 give temp2 = 1 and temp1 = 0.
				temp2 = hsl.Luminance < 0.5f ? hsl.Luminance * (1.0f + hsl.Saturation) : hsl.Luminance + hsl.Saturation - (hsl.Luminance * hsl.Saturation);
				temp1 = 2.0f * hsl.Luminance - temp2;
				
				// The three channels sample the hue a third of a turn apart, and adding 0.5 before
				// the truncating byte cast rounds to nearest. For the example, red samples 0.417
				// on the plateau and gives 255, green samples 0.084 on the rising ramp and gives
				// 128, and blue samples 0.750 after wrapping and gives 0.
				rgb.Red = (byte) (255 * Hue_2_RGB( temp1, temp2, temp_hue + 1.0f/3.0f ) + 0.5);
				rgb.Green = (byte) (255 * Hue_2_RGB( temp1, temp2, temp_hue ) + 0.5);
				rgb.Blue = (byte) (255 * Hue_2_RGB( temp1, temp2, temp_hue - 1.0f/3.0f ) + 0.5);
			}
			else
			{
				rgb.Red = rgb.Green = rgb.Blue = (byte) ( hsl.Luminance * 255.0f + 0.5 );
			}
        }
	
        /// <summary>
        /// Piecewise level: rises from v1 to v2 over the first sixth of the hue, holds at v2 until
        /// one half, falls back to v1 by two thirds, then stays at v1.
        /// </summary>
        static float Hue_2_RGB( float v1, float v2, float vH )
	    {
		    if ( vH < 0.0f )
			    vH += 1.0f;

		    if ( vH > 1.0f )
			    vH -= 1.0f;
		
		    if (( 6.0f * vH ) < 1.0f )
			    return ( v1 + ( v2 - v1 ) * 6.0f * vH );

		    if (( 2.0f * vH ) < 1.0f ) 
			    return ( v2 );

		    if (( 3.0f * vH ) < 2.0f ) 
			    return ( v1 + ( v2 - v1 ) * (( 2.0f / 3.0f ) - vH) * 6.0f );
		
		    return ( v1 );
	    }
    }
}
