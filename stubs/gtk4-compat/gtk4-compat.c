/* Stands in for GTK 4.10's GtkFileDialog and GtkUriLauncher, which Debian 12's GTK 4.8 lacks.
 * Only the gtk_file_dialog_* / gtk_uri_launcher_* functions GirCore 0.8.1 calls for the members the
 * apps use, done on GtkFileChooserNative and gtk_show_uri_full. Built into libgtk-4.so.1 by build.sh. */
#include <gtk/gtk.h>

struct _GtkFileDialog {
  GObject parent;
  char *title, *initial_name;
  GFile *initial_folder;
  GListModel *filters;
  GtkFileFilter *default_filter;
};
G_DECLARE_FINAL_TYPE (GtkFileDialog, gtk_file_dialog, GTK, FILE_DIALOG, GObject)
G_DEFINE_FINAL_TYPE (GtkFileDialog, gtk_file_dialog, G_TYPE_OBJECT)

static void gtk_file_dialog_finalize (GObject *object) {
  GtkFileDialog *self = GTK_FILE_DIALOG (object);
  g_free (self->title);
  g_free (self->initial_name);
  g_clear_object (&self->initial_folder);
  g_clear_object (&self->filters);
  g_clear_object (&self->default_filter);
  G_OBJECT_CLASS (gtk_file_dialog_parent_class)->finalize (object);
}

static void gtk_file_dialog_class_init (GtkFileDialogClass *klass) {
  G_OBJECT_CLASS (klass)->finalize = gtk_file_dialog_finalize;
}

static void gtk_file_dialog_init (GtkFileDialog *self) {}

GtkFileDialog *gtk_file_dialog_new (void) { return g_object_new (gtk_file_dialog_get_type (), NULL); }

void gtk_file_dialog_set_title (GtkFileDialog *self, const char *title) {
  g_free (self->title);
  self->title = g_strdup (title);
}

void gtk_file_dialog_set_initial_name (GtkFileDialog *self, const char *name) {
  g_free (self->initial_name);
  self->initial_name = g_strdup (name);
}

void gtk_file_dialog_set_initial_folder (GtkFileDialog *self, GFile *folder) {
  g_set_object (&self->initial_folder, folder);
}

void gtk_file_dialog_set_filters (GtkFileDialog *self, GListModel *filters) {
  g_set_object (&self->filters, filters);
}

void gtk_file_dialog_set_default_filter (GtkFileDialog *self, GtkFileFilter *filter) {
  g_set_object (&self->default_filter, filter);
}

/* The chooser's answer ends the task: the chosen file, or GTK 4.10's "dismissed" error. */
static void on_response (GtkNativeDialog *chooser, int response, GTask *task) {
  if (response == GTK_RESPONSE_ACCEPT)
    g_task_return_pointer (task, gtk_file_chooser_get_file (GTK_FILE_CHOOSER (chooser)), g_object_unref);
  else
    g_task_return_new_error (task, g_quark_from_static_string ("gtk-dialog-error-quark"), 2, "Dismissed by user");
  g_object_unref (task);
  gtk_native_dialog_destroy (chooser);
  g_object_unref (chooser);
}

static void run_chooser (GtkFileDialog *self, GtkWindow *parent, GtkFileChooserAction action, GCancellable *cancellable,
                         GAsyncReadyCallback callback, gpointer user_data) {
  GTask *task = g_task_new (self, cancellable, callback, user_data);
  GtkFileChooserNative *native = gtk_file_chooser_native_new (self->title, parent, action, NULL, NULL);
  GtkFileChooser *chooser = GTK_FILE_CHOOSER (native);
  guint n = self->filters ? g_list_model_get_n_items (self->filters) : 0;
  for (guint i = 0; i < n; i++) {
    GtkFileFilter *filter = g_list_model_get_item (self->filters, i);
    gtk_file_chooser_add_filter (chooser, filter);
    g_object_unref (filter);
  }
  if (self->default_filter) {
    if (n == 0) gtk_file_chooser_add_filter (chooser, self->default_filter);
    gtk_file_chooser_set_filter (chooser, self->default_filter);
  }
  if (self->initial_folder) gtk_file_chooser_set_current_folder (chooser, self->initial_folder, NULL);
  if (self->initial_name && action == GTK_FILE_CHOOSER_ACTION_SAVE) gtk_file_chooser_set_current_name (chooser, self->initial_name);
  gtk_native_dialog_set_modal (GTK_NATIVE_DIALOG (native), TRUE);
  g_signal_connect (native, "response", G_CALLBACK (on_response), task);
  gtk_native_dialog_show (GTK_NATIVE_DIALOG (native));
}

static GFile *finish (GAsyncResult *result, GError **error) { return g_task_propagate_pointer (G_TASK (result), error); }

void gtk_file_dialog_open (GtkFileDialog *self, GtkWindow *parent, GCancellable *cancellable, GAsyncReadyCallback callback, gpointer user_data) {
  run_chooser (self, parent, GTK_FILE_CHOOSER_ACTION_OPEN, cancellable, callback, user_data);
}
GFile *gtk_file_dialog_open_finish (GtkFileDialog *self, GAsyncResult *result, GError **error) { return finish (result, error); }

void gtk_file_dialog_save (GtkFileDialog *self, GtkWindow *parent, GCancellable *cancellable, GAsyncReadyCallback callback, gpointer user_data) {
  run_chooser (self, parent, GTK_FILE_CHOOSER_ACTION_SAVE, cancellable, callback, user_data);
}
GFile *gtk_file_dialog_save_finish (GtkFileDialog *self, GAsyncResult *result, GError **error) { return finish (result, error); }

void gtk_file_dialog_select_folder (GtkFileDialog *self, GtkWindow *parent, GCancellable *cancellable, GAsyncReadyCallback callback, gpointer user_data) {
  run_chooser (self, parent, GTK_FILE_CHOOSER_ACTION_SELECT_FOLDER, cancellable, callback, user_data);
}
GFile *gtk_file_dialog_select_folder_finish (GtkFileDialog *self, GAsyncResult *result, GError **error) { return finish (result, error); }

struct _GtkUriLauncher {
  GObject parent;
  char *uri;
};
G_DECLARE_FINAL_TYPE (GtkUriLauncher, gtk_uri_launcher, GTK, URI_LAUNCHER, GObject)
G_DEFINE_FINAL_TYPE (GtkUriLauncher, gtk_uri_launcher, G_TYPE_OBJECT)

static void gtk_uri_launcher_finalize (GObject *object) {
  g_free (GTK_URI_LAUNCHER (object)->uri);
  G_OBJECT_CLASS (gtk_uri_launcher_parent_class)->finalize (object);
}

static void gtk_uri_launcher_class_init (GtkUriLauncherClass *klass) {
  G_OBJECT_CLASS (klass)->finalize = gtk_uri_launcher_finalize;
}

static void gtk_uri_launcher_init (GtkUriLauncher *self) {}

GtkUriLauncher *gtk_uri_launcher_new (const char *uri) {
  GtkUriLauncher *self = g_object_new (gtk_uri_launcher_get_type (), NULL);
  self->uri = g_strdup (uri);
  return self;
}

static void on_shown (GObject *parent, GAsyncResult *result, gpointer user_data) {
  GTask *task = user_data;
  GError *error = NULL;
  if (gtk_show_uri_full_finish ((GtkWindow *) parent, result, &error)) g_task_return_boolean (task, TRUE);
  else g_task_return_error (task, error);
  g_object_unref (task);
}

void gtk_uri_launcher_launch (GtkUriLauncher *self, GtkWindow *parent, GCancellable *cancellable, GAsyncReadyCallback callback, gpointer user_data) {
  GTask *task = g_task_new (self, cancellable, callback, user_data);
  gtk_show_uri_full (parent, self->uri, GDK_CURRENT_TIME, cancellable, on_shown, task);
}

gboolean gtk_uri_launcher_launch_finish (GtkUriLauncher *self, GAsyncResult *result, GError **error) {
  return g_task_propagate_boolean (G_TASK (result), error);
}
