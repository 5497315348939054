// The location column's settings in the field editor (LocationOnMapCustomFieldEditorControl), in
// HostedPage.html: the locator, the columns feeding its address fields, the X and Y columns and
// the map size, kept as the LocationFieldConfiguration in the editor's hidden field, which the
// column's form saves.
(function () {
    var field = hosted.parentField('HiddenLocationFieldConfigurationClientId');
    var form = hosted.locationConfigurationForm(hosted.content, [], { withCoordinates: true });

    function write() {
        field.value = JSON.stringify(form.read());
    }
    hosted.content.addEventListener('input', write);
    hosted.content.addEventListener('change', write);
    write();
})();
