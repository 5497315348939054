// The location column in the item forms (LocationOnMapCustomFieldWebControl), in HostedPage.html.
// It shows the item's location; in the edit and new forms (isEditMode) a location is set from its
// X and Y, or picked from the candidates the column's locator finds for the item's address. The
// LocationOnMapColumnValue goes into the control's hidden field, and the address parts used, by
// column, into its address field, which the item form saves.
(function () {
    var params = hosted.params, el = hosted.el, content = hosted.content;
    var configuration = hosted.readJson('HiddenLocationFieldConfigurationClientId');
    var value = hosted.readJson('LocationOnMapHiddenFieldClientId');
    var record = hosted.readJson('HiddenSharePointListItemClientId');
    var formElements = hosted.readJson('HiddenFormUIElementsClientId') || {};

    var current = content.appendChild(el('p', { id: 'location' }));
    function showLocation() {
        var selected = value && value.SelectedCandidate;
        if (selected && selected.location)
            current.textContent = (selected.address || '') + ' (' + selected.location.x + ', ' + selected.location.y + ')';
        else
            current.textContent = value && value.AddressCandidates && value.AddressCandidates.length ? value.AddressCandidates.length + ' candidates, none chosen' : 'No location';
    }
    showLocation();
    if (params.isEditMode != '1')
        return;

    // The item's address parts, by locator address field: the form's current input for each mapped
    // column (by its SharePoint 2013 or 2010 client id, whichever the form has), else the item's
    // stored value.
    function addressParts() {
        var elements = (formElements.formElements_2013 || []).concat(formElements.formElements_2010 || []);
        var mapping = configuration && configuration.AddressFieldsMapping || {};
        var parts = [];
        for (var addressField in mapping) {
            var column = mapping[addressField], text = null;
            if (addressField == '-None-' || !column || column == '-None-')
                continue;
            elements.filter(function (e) { return e.FieldName == column; }).forEach(function (e) {
                var input = parent.document.getElementById(e.ClientID);
                if (input && text == null)
                    text = e.Type == 'checkbox' ? String(input.checked) : input.value;
            });
            if (text == null && record && record.Values)
                text = record.Values[column];
            if (text)
                parts.push({ addressField: addressField, column: column, text: text });
        }
        return parts;
    }

    function save(selected, candidates, parts) {
        var address = {};
        parts.forEach(function (p) { address[p.column] = p.text; });
        value = {
            AddressCandidates: candidates,
            SelectedCandidate: selected,
            LastGeocodedAddress: parts.map(function (p) { return p.text.replace(/\s+$/, ''); }).join(','),
            AssociatedTaskListItemId: value ? value.AssociatedTaskListItemId : -1,
            HasSelectionBeenMade: true
        };
        hosted.parentField('LocationOnMapHiddenFieldClientId').value = JSON.stringify(value);
        hosted.parentField('AddressHiddenFieldClientId').value = JSON.stringify(address);
        showLocation();
    }

    // X and Y are longitude and latitude (WGS 84), as the locate workflow writes them.
    var selected = value && value.SelectedCandidate && value.SelectedCandidate.location;
    var p = content.appendChild(el('p'));
    p.appendChild(el('label', { 'for': 'x' }, 'X (longitude)'));
    var x = p.appendChild(el('input', { type: 'number', step: 'any', id: 'x', value: selected ? selected.x : '' }));
    p.appendChild(el('label', { 'for': 'y' }, 'Y (latitude)'));
    var y = p.appendChild(el('input', { type: 'number', step: 'any', id: 'y', value: selected ? selected.y : '' }));
    var useXY = p.appendChild(el('button', { type: 'button', id: 'useXY' }, 'Use X and Y'));
    useXY.addEventListener('click', function () {
        if (x.value === '' || y.value === '')
            return hosted.showMessage('Give both X and Y.');
        var parts = addressParts();
        save({ address: parts.map(function (p) { return p.text; }).join(', '), attributes: {}, location: { x: Number(x.value), y: Number(y.value), spatialReference: { wkid: 4326 } }, score: 100 },
            value && value.AddressCandidates || [], parts);
    });

    var find = content.appendChild(el('button', { type: 'button', id: 'find' }, 'Find the address'));
    var list = content.appendChild(el('ul', { id: 'candidates' }));
    find.addEventListener('click', function () {
        hosted.showMessage('');
        list.textContent = '';
        var parts = addressParts();
        if (!configuration || !configuration.LocatorInfo || !configuration.LocatorInfo.Url)
            return hosted.showMessage('The location column has no locator.');
        if (!parts.length)
            return hosted.showMessage('The item has no address.');
        var query = { outSR: 4326 };
        parts.forEach(function (p) { query[p.addressField] = p.text; });
        hosted.getJson(configuration.LocatorInfo.Url.replace(/\/$/, '') + '/findAddressCandidates', query).then(function (answer) {
            var sr = answer.spatialReference ? { wkid: answer.spatialReference.wkid } : null;
            // AddressCandidateExtension: its score is a whole number.
            var candidates = (answer.candidates || []).map(function (c) {
                return { address: c.address, attributes: c.attributes || {}, location: { x: c.location.x, y: c.location.y, spatialReference: sr }, score: Math.round(c.score) };
            });
            if (!candidates.length)
                hosted.showMessage('The locator found no match for the address.');
            candidates.forEach(function (candidate) {
                var item = list.appendChild(el('li', null, candidate.address + ' (' + candidate.score + ') '));
                item.appendChild(el('button', { type: 'button' }, 'Use')).addEventListener('click', function () {
                    save(candidate, candidates, parts);
                });
            });
        }).catch(function (e) { hosted.showMessage('The locator could not be asked: ' + e.message); });
    });
})();
