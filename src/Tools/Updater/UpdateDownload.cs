namespace CyreNia.Updates
{
    /// <summary>Где installer держится. Каждое обновление качается под именем своей версии;
    /// предыдущие готовые и частичные копии убираются перед загрузкой.</summary>
    public static class UpdateDownload
    {
        /// <summary>Куда installer качается по умолчанию.</summary>
        public static string Folder
        {
            get
            {
                return System.IO.Path.Combine(
                    System.Environment.GetFolderPath(System.Environment.SpecialFolder.LocalApplicationData),
                    "Weldeto", "CyreNia", "Updates");
            }
        }

        /// <summary>Файл <c>last-update.txt</c> в папке загрузок.</summary>
        public static string ResultFile
        {
            get { return System.IO.Path.Combine(Folder, "last-update.txt"); }
        }

        /// <summary>Имя файла installer'а для версии из manifest'а.</summary>
        public static string FileNameFor(UpdateManifest m)
        {
            return "Contours-Setup-" + m.Version + ".msi";
        }

        /// <summary>Журнал установки этого обновления — рядом с его installer'ом.</summary>
        public static string LogFor(string folder, UpdateManifest m)
        {
            return System.IO.Path.Combine(folder, "install-" + m.Version + ".log");
        }

        /// <summary>Качает installer, сверяет размер и SHA-256 и только после этого
        /// сохраняет; если файл уже есть и сходится — не качает. Пишется во
        /// временный файл и только сошедшаяся копия становится настоящей: прерванную
        /// загрузку нельзя оставить за настоящим именем — следующий запуск принял бы её за
        /// сделанную.</summary>
        public static async System.Threading.Tasks.Task<string> GetAsync(
            System.Net.Http.HttpClient client, UpdateManifest m, string folder,
            System.IProgress<double> progress, System.Threading.CancellationToken token)
        {
            System.IO.Directory.CreateDirectory(folder);
            var final = System.IO.Path.Combine(folder, FileNameFor(m));
            // This re-hashes the whole existing file. The cost is a read instead of a download.
            if (Matches(final, m))
            {
                if (progress != null) progress.Report(1); // уже есть — не качаем снова
                return final;
            }
            // The target file is kept, and stale part files from earlier attempts are cleared too.
            RemoveOthers(folder, final);

            var part = final + ".part";
            try
            {
                // ResponseHeadersRead streams the body instead of buffering it in memory. The
                // token cancels both the request and each read below.
                using (var response = await client.GetAsync(m.Installer.Url,
                    System.Net.Http.HttpCompletionOption.ResponseHeadersRead, token))
                {
                    if (!response.IsSuccessStatusCode)
                        throw new UpdateHttpException(
                            "the installer's download answered " + (int)response.StatusCode
                            + " " + response.ReasonPhrase);
                    using (var source = await response.Content.ReadAsStreamAsync())
                    using (var target = new System.IO.FileStream(
                        part, System.IO.FileMode.Create, System.IO.FileAccess.Write,
                        System.IO.FileShare.None, 81920, useAsync: true))
                    using (var sha = System.Security.Cryptography.SHA256.Create())
                    {
                        var buffer = new byte[81920];
                        long received = 0;
                        int n;
                        while ((n = await source.ReadAsync(buffer, 0, buffer.Length, token)) > 0)
                        {
                            received += n;
                            // This check runs before the chunk is hashed or written. An oversized
                            // or endless body stops one buffer past the declared size instead of
                            // being read to its end.
                            if (received > m.Installer.Size)
                                throw new UpdateHttpException(
                                    "the installer's download is larger than the update information says");
                            // The hash is built while streaming, so the file is never read back to
                            // check it.
                            sha.TransformBlock(buffer, 0, n, null, 0);
                            await target.WriteAsync(buffer, 0, n, token);
                            if (progress != null)
                                progress.Report((double)received / m.Installer.Size);
                        }
                        sha.TransformFinalBlock(new byte[0], 0, 0);
                        // This catches a body that ended early. With the check above, a file can
                        // only be kept at exactly Size bytes.
                        if (received != m.Installer.Size)
                            throw new UpdateHttpException(
                                "the installer's download stopped part way ("
                                + received + " of " + m.Installer.Size + " bytes)");
                        // An ordinal comparison is correct only because both sides are lower-case
                        // hex: Hex writes lower case, and Parse lowercases the manifest value.
                        if (!string.Equals(UpdateManifest.Hex(sha.Hash), m.Installer.Sha256,
                            System.StringComparison.Ordinal))
                            throw new UpdateHttpException(
                                "the downloaded installer isn't the one the update information names"
                                + " (its SHA-256 differs)");
                    }
                }

                // File.Move fails if the target exists. An unreadable or mismatched copy that
                // Matches rejected must go first.
                if (System.IO.File.Exists(final))
                    System.IO.File.Delete(final);
                // The real name appears only here, after size and hash have both matched.
                System.IO.File.Move(part, final);
                return final;
            }
            catch (System.Net.Http.HttpRequestException e)
            {
                throw new UpdateHttpException(
                    "the installer couldn't be downloaded (" + e.Message + ")");
            }
            catch (System.IO.IOException e) when (!(e is UpdateHttpException))
            {
                throw new UpdateHttpException(
                    "the installer couldn't be saved (" + e.Message + ")");
            }
            finally
            {
                // After a successful Move there is no part file, so this does nothing. On any
                // failure or cancellation it removes the partial copy.
                TryDelete(part);
            }
        }

        /// <summary>Файл есть и сходится по размеру и SHA-256 — тогда загрузку можно не
        /// делать. Нечитаемый файл — false, и он качается снова.</summary>
        public static bool Matches(string path, UpdateManifest m)
        {
            try
            {
                return System.IO.File.Exists(path)
                    && new System.IO.FileInfo(path).Length == m.Installer.Size
                    && string.Equals(UpdateManifest.Sha256Of(path), m.Installer.Sha256,
                                     System.StringComparison.Ordinal);
            }
            catch (System.IO.IOException) { return false; }
            catch (System.UnauthorizedAccessException) { return false; }
        }

        /// <summary>Убирает installer'ы и частичные копии, кроме файла этого обновления,
        /// — иначе папка копит старые обновления.</summary>
        public static void RemoveOthers(string folder, string keep)
        {
            if (!System.IO.Directory.Exists(folder)) return;
            foreach (var pattern in new[] { "Contours-Setup-*.msi", "*.part" })
                foreach (var f in System.IO.Directory.GetFiles(folder, pattern))
                    if (!string.Equals(f, keep, System.StringComparison.OrdinalIgnoreCase))
                        TryDelete(f);
        }

        public static void TryDelete(string path)
        {
            // Файл мог остаться открытым — тогда он просто остаётся.
            try { if (!string.IsNullOrEmpty(path) && System.IO.File.Exists(path)) System.IO.File.Delete(path); }
            catch (System.IO.IOException) { }
            catch (System.UnauthorizedAccessException) { }
        }
    }
}
