/*
 * Imports fixed-interval samples from a comma- or semicolon-separated text file. The first column
 * is a time in seconds, and each further column becomes its own FrequencySample. The spacing
 * between the first two time values sets the frequency of every series. Any failure shows the
 * invalid-file dialog, logs the error and returns null, and Load hands back only the first series.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using GalaSoft.MvvmLight.Ioc;
using log4net;
using CommonServiceLocator;
using CyreNia.Localization;
using CyreNia.Model;
using CyreNia.ViewModel;

namespace CyreNia.Services
{
	internal class CSVService
	{
		private static readonly ILog Log = LogManager.GetLogger(typeof(CSVService));

		public CyreNia.Model.FrequencySample Load(string path)
		{
			try
			{
				// Only the first column after the time is kept; any other series are discarded.
				FrequencySample fs = LoadMultiple(path)[0];
				return fs;
			}
			catch (Exception ex)
			{
				CommonServiceLocator.ServiceLocator.Current.GetInstance<IDialogService>().ErrorDialog(CyreNia.Localization.ErrorStrings.ProfileFIImportInvalidFile);
				Log.Error(string.Format("Error Loading File {0}", path), ex);
				return null;
			}

		}

		public List<FrequencySample> LoadMultiple(string path)
		{
			var returnData = new List<FrequencySample>();
			try
			{
				string[] fileData = File.ReadAllLines(path);
				if (fileData.Length == 0)
				{
					ServiceLocator.Current.GetInstance<IDialogService>().ErrorDialog(ErrorStrings.ProfileFIImportInvalidFile);
					Log.Error(string.Format("Not enough data points"));
					return null;
				}
				char[] seperators = { ',', ';' };

				// Insert a placeholder header line if none is present
				if (!Regex.IsMatch(fileData[0], "[A-Za-z]"))
				{
					List<string> stringList = fileData.ToList();
					stringList.Insert(0, "HeaderLine");
					fileData = stringList.ToArray();
				}

				// With a header guaranteed at index 0, rows 1 and 2 are the first two data rows. A
				// file with fewer rows throws here and lands in the catch below.
				string[] firstLine = fileData[1].Split(seperators);
				// Seconds are turned into whole milliseconds. For rows 0.000 and 0.010 the times
				// are 0 and 10, so timeDiff is 10 and the series frequency becomes 100 Hz.
				double timeFirst = Math.Round(double.Parse(firstLine[0], CultureInfo.InvariantCulture) * 1000d);
				string[] secondLine = fileData[2].Split(seperators);
				
				double timeSec = Math.Round(double.Parse(secondLine[0], CultureInfo.InvariantCulture) * 1000d);
				double timeDiff = timeSec - timeFirst;
				
				// Every column except the time column is a series; the header row is not used for
				// names.
				int seriesCount = (firstLine.Length - 1);

				if (fileData.Length < 2 && Utilities.AboutEqual(timeDiff, 0))
				{
					ServiceLocator.Current.GetInstance<IDialogService>().ErrorDialog(ErrorStrings.ProfileFIImportInvalidFile);
					Log.Error(string.Format("Not enough data points"));
					return null;
				}
				if (Utilities.AboutEqual(timeDiff, 0))
				{
					ServiceLocator.Current.GetInstance<IDialogService>().ErrorDialog(ErrorStrings.ProfileFIImportInvalidFile);
					Log.Error(string.Format("Data Frequency error"));
					return null;
				}

				// Series init
				for (int i = 0; i < seriesCount; i++)
				{
					// A frequency below the configured minimum throws from this constructor, which
					// makes the whole import fail. BeginUpdate holds back change handling until
					// all values are added.
					FrequencySample series = new FrequencySample(1000d / timeDiff);
					series.BeginUpdate();
					returnData.Add(series);
				}
				for (int line = 1; line < fileData.Length; line++)
				{
					string[] splitData = fileData[line].Split(seperators);
					for (int i = 0; i < returnData.Count; i++)
					{
						// Column i + 1 feeds series i. A short row throws, and the whole import
						// fails.
						returnData[i].YValues.Add(double.Parse(splitData[i + 1], CultureInfo.InvariantCulture));
					}
				}
				for (int i = 0; i < returnData.Count; i++)
				{
					// Closes the update started for each series, now that all its values are
					// added.
					returnData[i].EndUpdate();
				}
			}
			catch (Exception ex)
			{
				ServiceLocator.Current.GetInstance<IDialogService>().ErrorDialog(ErrorStrings.ProfileFIImportInvalidFile);
				Log.Error(string.Format("Error Loading File {0}", path), ex);
				return null;
			}
			return returnData;
			}
	}
}
